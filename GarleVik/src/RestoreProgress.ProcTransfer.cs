/*
 * Decrypts and then unpacks the staged chunks of one restore entry, found by catalog id, and
 * records the progress on shared lists. decrypt_Chunks works through the id's chunks whose RStatus
 * is 2. It decrypts or copies each one into a Split folder under Preferences.TempPath and sets it
 * to 4. When the count of decrypted chunks matches the id's total chunk count, it moves the
 * entry's stage forward. It then checks the stage to decide whether to call decompress_Chunks.
 * decompress_Chunks unpacks the id's .zip chunk to a destination, may move the result to its long
 * original path, then marks the entry and its chunks as moved and deletes the temporary chunk
 * files. In both methods, bBase switches every read and write to the bs-prefixed fields of the
 * same RestoreList entry, and Update_Chunk_Status stores RStatus in the CATALOG and SPLIT_DATA
 * tables.
 */
using Delimon.Win32.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        #region decrypt_chunks()

        /// <summary>
        /// lngCatID is compared with CatID, or with bsCatID when bBase is true. There is no return
        /// value: results go into the chunk RStatus values, the entry's Stage or bsStage, the
        /// DECRYPT_FAILED flags and the Counters.DecryptionInProgress flag that is reset at the
        /// end.
        /// </summary>
        private void decrypt_Chunks(long lngCatID, Boolean bBase)
        {
            try
            {
                // Entries already flagged as failed are skipped, so a failed entry is not
                // decrypted again. In base mode the second lookup replaces the first, so only one
                // of the two is used.
                RestoreList rItem = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID && !obj.DECRYPT_FAILED);
                if (bBase) rItem = cRestoreList.FirstOrDefault(obj => obj.bsCatID == lngCatID && !obj.bsDECRYPT_FAILED);
                // This return happens inside the try block, so it also skips the reset of
                // Counters.DecryptionInProgress at the end of the method.
                if (rItem == null) return;

                // List.FindAll returns an empty list rather than null, so this check always
                // passes. With no waiting chunks the loop does nothing, and the count comparison
                // below still runs. For example, an id with no chunks at all gives 0 against 0 and
                // is marked decrypted.
                List<Split_List> SplitItems = this.SplitRestoreList.FindAll(OBJ => OBJ.SplitCatID == lngCatID && OBJ.RStatus == 2);
                if (SplitItems != null)
                {
                    Manager.WriteLog("Calling => decrypt_Chunks()..." + lngCatID);
                    show_Filename_InProgress("DCRP: " + rItem.OrigName);
                    // The fallback path is written back to Preferences, so later calls reuse it.
                    // "Split" is appended directly to TempPath, so the value is expected to end
                    // with a separator.
                    if (string.IsNullOrEmpty(Preferences.TempPath)) Preferences.TempPath = @"C:\Temp\Rbackup\";

                    bool bVFile = false;
                    // Running total of the Splitsize values of chunks already decrypted in this
                    // call. It feeds the "done / total" progress text.
                    double iCryptCounter = 0;
                    string Catalog_Info = "";
                    string sStatusMsg = "";
                    int iEncryption = 0;
                    string sPassword = "";
                    double iSize = 0;
                    string sCorrectPassword = "";
                    string HKEY_VALUE = "";

                    // Main-file mode takes the method, password, size and HKEY_VALUE from the
                    // plain fields. Base mode, below, takes the same values from the bs fields.
                    if (bBase == false)
                    {
                        iEncryption = rItem.EncryptMethod;
                        sPassword = rItem.Attributes;
                        Catalog_Info = "(" + rItem.CatID + ") ";
                        sStatusMsg = "Decrypting file(" + SizeSuffix(Convert.ToInt64(rItem.OrigSize)) + ")...";
                        iSize = rItem.OrigSize;
                        HKEY_VALUE = rItem.HKEY_VALUE;
                    }

                    if (bBase == true)
                    {
                        iEncryption = rItem.bsEncryptMethod;
                        sPassword = rItem.bsAttributes;
                        // The log prefix shows both ids. For example, CatID 12 with bsCatID 7
                        // gives "(12)(B)(7) ".
                        Catalog_Info = "(" + rItem.CatID + ")(B)(" + rItem.bsCatID + ") ";
                        sStatusMsg = "Decrypting file(" + SizeSuffix(Convert.ToInt64(rItem.bsOrigSize)) + ")...";
                        iSize = rItem.bsOrigSize;
                        HKEY_VALUE = rItem.bsHKEY_VALUE;
                    }

                    string splitID = "";
                    Manager.WriteLog("DECRYPTING => " + Catalog_Info + rItem.OrigName + " - " + SplitItems.Count, 1);
                    // Chunks are handled one after another in the order FindAll returned them.
                    foreach (Split_List items in SplitItems)
                    {
                        items.RStatus = 3;
                        // Each chunk waits five seconds before it starts. For example, four
                        // waiting chunks add at least twenty seconds to this call.
                        DelaySeconds(5);
                        // Locking the chunk object makes any other code that locks the same
                        // Split_List instance wait until this chunk is finished.
                        lock (items)
                        {
                            int iRc = 0;
                            string sErrorMsg = "";
                            splitID = items.SplitID.ToString();
                            items.RStatus = 3;
                            bVFile = false;
                            if (items.RStatus >= 4)
                            {
                                if (File.Exists(items.DCMP_SOURCE))
                                    bVFile = true;
                                if (bBase)
                                {
                                    if (File.Exists(items.bsDCMP_SOURCE))
                                        bVFile = true;
                                }
                            }

                            // A chunk whose encrypted source is missing is skipped. It keeps
                            // RStatus 3, so it never counts as decrypted and the entry ends in the
                            // failed branch after the loop.
                            if (!File.Exists(items.DCRP_SOURCE))
                            {
                                Manager.WriteLog("Source file not exist - " + items.DCRP_SOURCE, 0);
                                continue;
                            }

                            if (bVFile != true)
                            {
                                bool bRetry = false;
                                // The loop runs at most twice. After a first attempt that leaves
                                // no output file, bRetry is set and everything is tried once more.
                                // A second miss leaves the loop.
                                while (true)
                                {
                                    // The output goes into the Split folder under TempPath, under
                                    // the file name part of SplitName. In base mode bsDCMP_SOURCE
                                    // gets the same path, so main and base chunks with the same
                                    // name share one temp file.
                                    items.DCMP_SOURCE = Preferences.TempPath + AppendBS("Split") + Path.GetFileName(items.SplitName);
                                    if (bBase == true) items.bsDCMP_SOURCE = Preferences.TempPath + AppendBS("Split") + Path.GetFileName(items.SplitName);
                                    try
                                    {
                                        // Errors creating the folder are ignored. They show up
                                        // later as a missing output file, which triggers the
                                        // retry.
                                        if (!Directory.Exists(Preferences.TempPath + "Split"))
                                            Directory.CreateDirectory(Preferences.TempPath + "Split");
                                    }
                                    catch { }
                                    Manager.WriteLog("SplitID        - " + items.SplitID, 3);
                                    Manager.WriteLog("SplitName      - " + items.SplitName, 3);
                                    Manager.WriteLog("splitStorename - " + items.splitStorename, 3);
                                    Manager.WriteLog("DCRP SOURCE    - " + items.DCRP_SOURCE, 3);
                                    Manager.WriteLog("DCMP_SOURCE    - " + items.DCMP_SOURCE, 3);
                                    // A new crypto object is created for each attempt, and every
                                    // decrypt call in this pass uses it.
                                    RBSysLibNet82.cCryptoSys oCrypto = new RBSysLibNet82.cCryptoSys();
                                    Manager.WriteLog("Encryption Method : " + Enum.GetName(typeof(EncryptionMethod), iEncryption), 3);
                                    // For the first chunk, when multicore is off, only the total
                                    // size is shown. Otherwise the text shows progress against the
                                    // total. For example, after two 50 MB chunks of a 200 MB file,
                                    // it shows 100 MB against 200 MB.
                                    if (iCryptCounter == 0 && Filters.USE_MULTICORE == false)
                                    {
                                        if (bLoadCustom)
                                            rItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG20", "Decrypting file") + "(" + SizeSuffix(Convert.ToInt64(iSize)) + ")...";
                                        else
                                            rItem.SubStatus = "Decrypting file(" + SizeSuffix(Convert.ToInt64(iSize)) + ")...";
                                    }
                                    else
                                    {
                                        if (bLoadCustom)
                                        {
                                            rItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG20", "Decrypting file") + "(" + SizeSuffix(Convert.ToInt64(iCryptCounter)) + ") / (" + SizeSuffix(Convert.ToInt64(iSize)) + ")...";
                                        }
                                        else
                                        {
                                            rItem.SubStatus = "Decrypting file(" + SizeSuffix(Convert.ToInt64(iCryptCounter)) + ") / (" + SizeSuffix(Convert.ToInt64(iSize)) + ")...";
                                        }
                                    }
                                    try
                                    {
                                        // A leftover output from an earlier attempt is deleted
                                        // first, so the File.Exists checks below only see what
                                        // this attempt wrote.
                                        if (File.Exists(items.DCMP_SOURCE)) { Manager.WriteLog("DELE -  " + items.DCMP_SOURCE); File.Delete(items.DCMP_SOURCE); }
                                    }
                                    catch { }
                                    AddStatus(rItem.SubStatus);
                                    switch (iEncryption)
                                    {
                                        case (int)EncryptionMethod.M2:
                                            // If an earlier chunk of this entry, main or base,
                                            // succeeded only with HKEY_VALUE, that key is tried
                                            // first. Otherwise the stored password is used. A
                                            // non-zero return from this overload means failure.
                                            if (rItem.InvalidDecryptionPasswordException || rItem.bsInvalidDecryptionPasswordException)
                                            {
                                                iRc = oCrypto.DecryptFile(items.DCRP_SOURCE, items.DCMP_SOURCE, HKEY_VALUE, ref sErrorMsg);
                                            }
                                            else
                                                iRc = oCrypto.DecryptFile(items.DCRP_SOURCE, items.DCMP_SOURCE, sPassword, ref sErrorMsg);

                                            // When the first key fails, HKEY_VALUE is tried. If it
                                            // works, the matching flag is set so that later chunks
                                            // start with HKEY_VALUE.
                                            if (iRc != 0)
                                            {
                                                Manager.WriteLog("DecryptStatus(1) => " + Catalog_Info + iRc);
                                                iRc = oCrypto.DecryptFile(items.DCRP_SOURCE, items.DCMP_SOURCE, HKEY_VALUE, ref sErrorMsg);
                                                if (iRc == 0)
                                                {
                                                    if (bBase)
                                                        rItem.bsInvalidDecryptionPasswordException = true;
                                                    else
                                                        rItem.InvalidDecryptionPasswordException = true;
                                                }

                                            }
                                            // The last attempt uses an empty password. The chunk
                                            // reaches 4 only when the return is 0 and the output
                                            // file actually exists.
                                            if (iRc != 0)
                                                iRc = oCrypto.DecryptFile(items.DCRP_SOURCE, items.DCMP_SOURCE, "", ref sErrorMsg);
                                            if (iRc == 0)
                                            {
                                                if (File.Exists(items.DCMP_SOURCE))
                                                {
                                                    items.RStatus = 4;
                                                }
                                            }
                                            break;
                                        case (int)EncryptionMethod.XceedAES:
                                            if (rItem.InvalidDecryptionPasswordException || rItem.bsInvalidDecryptionPasswordException)
                                            {
                                                iRc = DecryptFile_XceedAES(items.DCRP_SOURCE, items.DCMP_SOURCE, HKEY_VALUE, Catalog_Info);
                                            }
                                            else
                                                iRc = DecryptFile_XceedAES(items.DCRP_SOURCE, items.DCMP_SOURCE, sPassword, Catalog_Info);
                                            Manager.WriteLog("DecryptStatus => " + Catalog_Info + "(" + items.SplitID + ") => " + iRc, 3);
                                            // Here an existing output file counts as success even
                                            // when the return code is not 0.
                                            if (File.Exists(items.DCMP_SOURCE) || iRc == 0)
                                            {
                                                // The output may have been written without its .zip
                                                // suffix. For example, if ...\Split\a.zip was
                                                // expected but ...\Split\a exists, that file is
                                                // renamed to the expected name.
                                                if (items.DCMP_SOURCE.EndsWith(".zip"))
                                                {
                                                    string sTemp = items.DCMP_SOURCE.Substring(0, items.DCMP_SOURCE.Length - 4);
                                                    if (File.Exists(sTemp))
                                                    {
                                                        Manager.WriteLog("Spcl Case(DCRP) => " + sTemp);
                                                        File.Move(sTemp, items.DCMP_SOURCE);
                                                    }
                                                }
                                                items.RStatus = 4;
                                                
                                            }
                                            else
                                            {
                                                // The second try uses HKEY_VALUE. If it produces
                                                // output, the flag is set so that later chunks start
                                                // with that key.
                                                iRc = DecryptFile_XceedAES(items.DCRP_SOURCE, items.DCMP_SOURCE, HKEY_VALUE, Catalog_Info);
                                                if (File.Exists(items.DCMP_SOURCE) || iRc == 0)
                                                {
                                                    if (bBase)
                                                        rItem.bsInvalidDecryptionPasswordException = true;
                                                    else
                                                        rItem.InvalidDecryptionPasswordException = true;

                                                    items.RStatus = 4;
                                                }
                                                Manager.WriteLog("File not exist(DECRYPTED) => " + Catalog_Info + "(" + items.SplitID + ") => " + items.DCMP_SOURCE, 0);
                                            }

                                            break;
                                        case (int)EncryptionMethod.COPY:
                                            // The chunk is stored unencrypted, so it is copied
                                            // over any existing output. An exception from
                                            // File.Copy is not caught inside the loop. It ends the
                                            // whole method through the outer catch, and later
                                            // chunks are left untouched.
                                            File.Copy(items.DCRP_SOURCE, items.DCMP_SOURCE, true);

                                            if (bBase == false)
                                            {
                                                if (bLoadCustom)
                                                    rItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" + SizeSuffix(Convert.ToInt64(rItem.OrigSize)) + ")...";
                                                else
                                                    rItem.SubStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(rItem.OrigSize)) + ")...";
                                            }
                                            if (bBase == true)
                                            {
                                                if (bLoadCustom)
                                                    rItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" + SizeSuffix(Convert.ToInt64(rItem.bsOrigSize)) + ")...";
                                                else
                                                    rItem.SubStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(rItem.bsOrigSize)) + ")...";
                                            }
                                            AddStatus(rItem.SubStatus);
                                            if (File.Exists(items.DCMP_SOURCE))
                                            {
                                                items.RStatus = 4;
                                            }
                                            break;
                                        default:
                                            // Other method values go to the ref-based overload
                                            // with the method value minus 2. For example, 5
                                            // becomes 4. A result outside the short range throws
                                            // OverflowException, which the outer catch logs.
                                            short iMethod = Convert.ToInt16(iEncryption - 2);
                                            string sKey = sPassword;
                                            // In the stored-password path this overload receives
                                            // the password as hex text. The HKEY_VALUE path
                                            // receives its key unchanged.
                                            string sTempKey = oCrypto.StringToHex(ref sKey);
                                            Manager.WriteLog("sKey     : ****");
                                            Manager.WriteLog("sTempKey : ****");
                                            bool bRemoveExt = false;
                                            string sSourceFile = items.DCRP_SOURCE;
                                            string sDestFile = items.DCMP_SOURCE;
                                            bool bDecryptStatus = false;
                                            if (rItem.InvalidDecryptionPasswordException || rItem.bsInvalidDecryptionPasswordException)
                                            {
                                                string sNewKey = HKEY_VALUE;
                                                Manager.WriteLog("sNewKey(N) - ****", 3);
                                                bDecryptStatus = oCrypto.DecryptFile(ref iMethod, ref sSourceFile, ref sDestFile, ref bRemoveExt, ref sNewKey, ref bRemoveExt);
                                                Manager.WriteLog("bDecryptStatus(2) : " + bDecryptStatus);
                                            }
                                            else
                                                bDecryptStatus = oCrypto.DecryptFile(ref iMethod, ref sSourceFile, ref sDestFile, ref bRemoveExt, ref sTempKey, ref bRemoveExt);

                                            // The calls chain while each returns true and stop at
                                            // the first false. A false from the HKEY_VALUE call
                                            // sets the matching flag. A false from the empty-key
                                            // call stores whatever that call left in sTempKey into
                                            // Attributes or bsAttributes.
                                            if (bDecryptStatus)
                                            {
                                                string sNewKey = HKEY_VALUE;
                                                Manager.WriteLog("sNewKey(N) - ****", 3);
                                                bDecryptStatus = oCrypto.DecryptFile(ref iMethod, ref sSourceFile, ref sDestFile, ref bRemoveExt, ref sNewKey, ref bRemoveExt);
                                                Manager.WriteLog("bDecryptStatus(3) : " + bDecryptStatus);
                                                if (!bDecryptStatus && bBase)
                                                    rItem.bsInvalidDecryptionPasswordException = true;
                                                else if (!bDecryptStatus)
                                                    rItem.InvalidDecryptionPasswordException = true;
                                            }

                                            if (bDecryptStatus)
                                            {
                                                sTempKey = "";
                                                bDecryptStatus = oCrypto.DecryptFile(ref iMethod, ref sSourceFile, ref sDestFile, ref bRemoveExt, ref sTempKey, ref bRemoveExt);
                                                if (bDecryptStatus == false)
                                                {
                                                    if (bBase)
                                                        rItem.bsAttributes = sTempKey;
                                                    else
                                                        rItem.Attributes = sTempKey;
                                                }
                                            }
                                            // The chunk is set to 4 only when the last call in the
                                            // chain returned false and the output file exists.
                                            if (bDecryptStatus == false)
                                            {
                                                if (File.Exists(items.DCMP_SOURCE))
                                                {
                                                    items.RStatus = 4;
                                                }
                                            }
                                            break;
                                    }

                                    // Finally, success is judged only by whether the output file
                                    // exists, whatever status each branch set.
                                    if (File.Exists(items.DCMP_SOURCE))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (bRetry) break;
                                        Manager.WriteLog("RETRY(Decrypt) - " + Catalog_Info + "(" + items.SplitID + ") => " + rItem.OrigName, 0);
                                        bRetry = true;
                                    }
                                }
                                // After the retry loop, a missing output writes the chunk's
                                // current RStatus to the database. It then sets the main
                                // DECRYPT_FAILED flag, in both modes.
                                if (!File.Exists(items.DCMP_SOURCE))
                                {
                                    Manager.WriteLog("FAILED(DECRYPT) - " + Catalog_Info + "(" + items.SplitID + ") => " + rItem.OrigName + " => SN: " + items.splitStorename, 0);
                                    Update_Chunk_Status(items.SplitID, items.RStatus, lngCatID, bBase);
                                    rItem.DECRYPT_FAILED = true;
                                }
                                else
                                {
                                    // The chunk's size is added to the progress total.
                                    iCryptCounter = iCryptCounter + items.Splitsize;
                                    items.RStatus = 4;
                                    // Method value 1 is logged as a copy, and every other value as
                                    // a decryption.
                                    if (iEncryption == 1)
                                        Manager.WriteLog("COPIED       : " + rItem.OrigName + " => " + Catalog_Info + " (" + items.SplitID + ") => " + items.DCMP_SOURCE, 0);
                                    else
                                        Manager.WriteLog("DECRYPTED    : " + rItem.OrigName + " => " + Catalog_Info + " (" + items.SplitID + ") => " + items.DCMP_SOURCE, 0);
                                    try
                                    {
                                        // Only an encrypted source ending in ".zqx" is deleted.
                                        // Other sources stay, and errors while deleting are
                                        // ignored.
                                        if (File.Exists(items.DCRP_SOURCE))
                                        {
                                            try
                                            {
                                                if (items.DCRP_SOURCE.EndsWith(".zqx"))
                                                {
                                                    Manager.WriteLog("DELETING : " + items.DCRP_SOURCE);
                                                    File.Delete(items.DCRP_SOURCE);
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }

                    // iCount1 counts only chunks selected at entry that now have RStatus
                    // ST_DECRYPTED. iCount2 counts every chunk with this id, whatever its status.
                    // For example, with three chunks where one was already past RStatus 2 before
                    // this call, processing the other two gives 2 against 3, and the entry is
                    // marked failed.
                    int iCount1 = SplitItems.Count(items => items.RStatus == (int)StagingMethods.ST_DECRYPTED);
                    int iCount2 = this.SplitRestoreList.Count(OBJ => OBJ.SplitCatID == lngCatID);

                    Manager.WriteLog("DCRP Chunks Count => (" + iCount2 + ", " + iCount1 + ")", 1);
                    if (iCount1 == iCount2)
                    {
                        Manager.WriteLog("DECRYPTED    : " + rItem.OrigName + " => " + Catalog_Info + " (ALL)", 0);
                        if (bBase == false)
                        {
                            // Clearing the failed flag and setting the stage to ST_DECRYPTED is
                            // what lets the hand-off below start decompression.
                            rItem.DECRYPT_FAILED = false;
                            rItem.Stage = (int)StagingMethods.ST_DECRYPTED;
                        }
                        else
                        {
                            rItem.bsDECRYPT_FAILED = false;
                            rItem.bsStage = (int)StagingMethods.ST_DECRYPTED;
                        }
                        // A second cleanup pass deletes any ".zqx" sources still present, for
                        // example ones a per-chunk delete could not remove.
                        foreach (Split_List items in SplitItems)
                        {
                            try
                            {
                                if (bBase == true)
                                    Manager.WriteLog("bsDCMP_SOURCE : " + items.bsDCMP_SOURCE);
                                else
                                    Manager.WriteLog("DCMP_SOURCE : " + items.DCMP_SOURCE);
                                if (File.Exists(items.DCRP_SOURCE))
                                {
                                    try
                                    {
                                        if (items.DCRP_SOURCE.EndsWith(".zqx"))
                                        {
                                            Manager.WriteLog("DELETING : " + items.DCRP_SOURCE);
                                            File.Delete(items.DCRP_SOURCE);
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Here the flag matching the mode is set, so a later lookup that filters
                        // on it skips this entry.
                        Manager.WriteLog("FAILED(DECRYPT) - " + Catalog_Info + rItem.OrigName, 0);
                        if (bBase == false)
                            rItem.DECRYPT_FAILED = true;
                        else
                            rItem.bsDECRYPT_FAILED = true;
                    }
                }

                try
                {
                    // The entry is looked up again, this time excluding entries whose
                    // decompression has failed. If none is found, the entry used for decryption is
                    // used instead.
                    RestoreList dcmpItem = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID && !obj.DECOMPESS_FAILED);
                    if (bBase == true) dcmpItem = cRestoreList.FirstOrDefault(obj => obj.bsCatID == lngCatID && !obj.bsDECOMPESS_FAILED);

                    if (dcmpItem == null) dcmpItem = rItem;
                    // Base decompression runs when Stage is above ST_ALLDONE, bsStage is
                    // ST_DECRYPTED and Patch is positive. The inner check repeats the first two of
                    // those conditions.
                    if (dcmpItem.Stage > (int)StagingMethods.ST_ALLDONE && dcmpItem.bsStage == (int)StagingMethods.ST_DECRYPTED && dcmpItem.Patch > 0)
                    {
                        if (dcmpItem.Stage > (int)StagingMethods.ST_ALLDONE && dcmpItem.bsStage == (int)StagingMethods.ST_DECRYPTED)
                        {
                            // Moving the stage to ST_ALLDONE before the call means a later pass
                            // through this check does not start the same decompression again.
                            dcmpItem.bsStage = (int)StagingMethods.ST_ALLDONE;
                            show_Filename_InProgress("DCMP: " + dcmpItem.OrigName);
                            AddStatus("Decompressing base file...");
                            decompress_Chunks(lngCatID, true);
                        }
                    }
                    else if (dcmpItem.Stage == (int)StagingMethods.ST_DECRYPTED)
                    {
                        dcmpItem.Stage = (int)StagingMethods.ST_ALLDONE;
                        show_Filename_InProgress("DCMP: " + dcmpItem.OrigName);
                        AddStatus("Decompressing file...");
                        decompress_Chunks(lngCatID, false);
                    }
                }
                catch (Exception Ex)
                {
                    Manager.WriteLog("Excp(DecryptChunks-1) - " + Ex.Message.ToString(), 0);
                }
            }
            catch (OutOfMemoryException)
            {
                // An out-of-memory error only forces a collection. It is not logged, and the
                // method carries on to the flag reset.
                GC.Collect();
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(decrypt_Chunks-2) - " + Ex.Message.ToString(), 0);
            }
            // This reset runs after normal completion and after any caught exception, but not
            // after the early return above.
            Counters.DecryptionInProgress = false;
        }
        #endregion

        #region decompress_Chunks()
        /// <summary>
        /// Uses the same bBase switch as decrypt_Chunks. It unpacks the id's ".zip" chunk, sets
        /// DCMP_STATUS and DCMP_DEST or their bs versions, and sets the stage to ST_MOVED on
        /// success or to ST_ALLDONE with a failed flag otherwise.
        /// </summary>
        private void decompress_Chunks(long lngCatID, Boolean bBase)
        {
            try
            {
                Manager.WriteLog("Calling => decompress_Chunks()..." + lngCatID, 2);
                RestoreList rItem = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID && !obj.DECOMPESS_FAILED);
                if (bBase == true) rItem = cRestoreList.FirstOrDefault(obj => obj.bsCatID == lngCatID && !obj.bsDECOMPESS_FAILED);
                // Execution continues after this log. With a null entry, the first use of rItem
                // below throws, and the outer catch logs it.
                if (rItem == null)
                {
                    Manager.WriteLog("DecompressItem null, return: " + lngCatID, 2);
                }

                // The chunk chosen is the first one whose name ends in ".zip" after its last dot,
                // so "data.001.zip" qualifies. A name with no dot makes Substring throw, which the
                // outer catch logs.
                Split_List zSplit = SplitRestoreList.FirstOrDefault(OBJ => OBJ.SplitCatID == lngCatID && OBJ.SplitName.Substring(OBJ.SplitName.LastIndexOf('.')) == ".zip");

                if (zSplit != null)
                {
                    // Pumps pending window messages, so the form stays responsive before the long
                    // unpack starts.
                    Application.DoEvents();
                    if (string.IsNullOrEmpty(Preferences.TempPath)) Preferences.TempPath = @"C:\Temp\Rbackup\";
                    Manager.WriteLog("DCMP: [" + zSplit.SplitCatID + "] => (" + zSplit.SplitID + ") " + rItem.OrigName, 3);
                    show_Filename_InProgress("DCMP: " + rItem.OrigName);

                    string zCatalog_Info = "";
                    string zsStatusMsg = "";
                    int iDCMP_STATUS = 0;
                    int zEncryption = 0;
                    int iPatch = 0;
                    string zDestPath = "";
                    string sAttributes = "";
                    if (bBase == false)
                    {
                        zCatalog_Info = "(" + rItem.CatID + ") => ";
                        if (bLoadCustom)
                            zsStatusMsg = getcultureText(langfile, "GarleVik", "statusMSG25", "Decompressing file") + "(" + SizeSuffix(Convert.ToInt64(rItem.OrigSize)) + ")...";
                        else
                            zsStatusMsg = "Decompressing file(" + SizeSuffix(Convert.ToInt64(rItem.OrigSize)) + ")...";
                        
                        // The destination from set_Dest_Path is stored on the entry at once. It is
                        // read back after decompression to decide where the result is.
                        zDestPath = set_Dest_Path(rItem, bBase);
                        rItem.DCMP_DEST = zDestPath;
                        sAttributes = rItem.Attributes;
                        zEncryption = rItem.EncryptMethod;
                        iPatch = rItem.Patch;
                    }
                    if (bBase == true)
                    {
                        zCatalog_Info = "(" + rItem.CatID + ")(B)(" + rItem.bsCatID + ") => ";
                        if (bLoadCustom)
                            zsStatusMsg = getcultureText(langfile, "GarleVik", "statusMSG25", "Decompressing file") + "(" + SizeSuffix(Convert.ToInt64(rItem.bsOrigSize)) + ")...";
                        else
                            zsStatusMsg = "Decompressing file(" + SizeSuffix(Convert.ToInt64(rItem.bsOrigSize)) + ")...";
                        
                        zDestPath = set_Dest_Path(rItem, bBase);
                        rItem.bsDCMP_DEST = zDestPath;
                        sAttributes = rItem.bsAttributes;
                        zEncryption = rItem.bsEncryptMethod;
                        // Both modes read Patch from the main field.
                        iPatch = rItem.Patch;
                    }

                    rItem.SubStatus = zsStatusMsg;
                    AddStatus(zsStatusMsg);

                    // When not restoring only the most recent version, each version goes into a
                    // folder named after its DateStamp. The stamp's text has spaces, dashes, dots,
                    // commas, colons and slashes removed.
                    if (Filters.Most_Recent_Version == false)
                    {
                        try
                        {
                            string sDateFolder = rItem.DateStamp.ToString().Replace(" ", "");
                            sDateFolder = sDateFolder.Replace("-", "");
                            sDateFolder = sDateFolder.Replace(".", "");
                            sDateFolder = sDateFolder.Replace(",", "");
                            sDateFolder = sDateFolder.Replace(":", "");
                            sDateFolder = sDateFolder.Replace("/", "");
                            Manager.WriteLog("DateFolder => " + sDateFolder, 3);
                            string sDir2 = zDestPath;
                            // A destination with an extension is treated as a file, and the date
                            // folder goes between its folder and its name. For example,
                            // D:\out\a.txt becomes D:\out\<stamp>\a.txt. Otherwise the date folder
                            // is appended to the path. Errors leave zDestPath at its last assigned
                            // value.
                            if (Path.HasExtension(zDestPath))
                            {
                                sDir2 = Path.GetDirectoryName(zDestPath);
                                string sFileOnly = Path.GetFileName(zDestPath);
                                zDestPath = Path.Combine(sDir2, sDateFolder);
                                if (!Directory.Exists(zDestPath)) Directory.CreateDirectory(zDestPath);
                                zDestPath = Path.Combine(zDestPath, sFileOnly);
                            }
                            else
                            {
                                zDestPath = Path.Combine(zDestPath, sDateFolder);
                                if (!Directory.Exists(zDestPath)) Directory.CreateDirectory(zDestPath);
                            }
                        }
                        catch { }
                    }

                    try
                    {
                        Manager.WriteLog("DECOMPRESSING => " + zCatalog_Info + rItem.OrigName, 2);
                        Manager.WriteLog("Source  => " + zCatalog_Info + zSplit.DCMP_SOURCE, 2);
                        if(bBase) Manager.WriteLog("bsSource=> " + zCatalog_Info + zSplit.bsDCMP_SOURCE, 2);
                        Manager.WriteLog("Dest    => " + zCatalog_Info + zDestPath, 2);
                        Manager.WriteLog("iPatch  => " + zCatalog_Info + iPatch, 2);
                        string sUnZipFile = "";
                        // An empty source returns without setting any failed flag or stage.
                        if (String.IsNullOrEmpty(zSplit.DCMP_SOURCE)) return;
                        // Both modes pass the main DCMP_SOURCE and OrigName. Only the field that
                        // receives the status differs. sUnZipFile is only logged.
                        if (bBase == false)
                            rItem.DCMP_STATUS = Decompress_Xceed_Split(zDestPath, zEncryption, false, rItem.OrigName, zSplit.DCMP_SOURCE, sAttributes, iPatch, rItem.Plugin, out sUnZipFile);
                        else
                            rItem.bsDCMP_STATUS = Decompress_Xceed_Split(zDestPath, zEncryption, false, rItem.OrigName, zSplit.DCMP_SOURCE, sAttributes, iPatch, rItem.Plugin, out sUnZipFile);

                        // The flag is cleared only when the call returns. An exception from the
                        // call skips this line and is swallowed by the empty catch.
                        Counters.DecompressionInProgress = false;
                        if (bBase == false)
                            Manager.WriteLog(rItem.DCMP_STATUS + " => sUnZipFile   => " + zCatalog_Info + sUnZipFile, 2);
                        else
                            Manager.WriteLog(rItem.bsDCMP_STATUS + " => sUnZipFile   => " + zCatalog_Info + sUnZipFile, 2);

                    }
                    catch { }

                    // zDestPath is reread from DCMP_DEST or bsDCMP_DEST. This replaces the
                    // date-folder path built above with whatever the entry holds at this point.
                    if (bBase == false)
                    { iDCMP_STATUS = rItem.DCMP_STATUS; zDestPath = rItem.DCMP_DEST; }
                    else
                    { iDCMP_STATUS = rItem.bsDCMP_STATUS; zDestPath = rItem.bsDCMP_DEST; }

                    // When the expected output is missing, the code looks for a file with the
                    // original name in the same folder. If the entry has a long-path id, that file
                    // is then moved to its full original location.
                    if (!File.Exists(zDestPath))
                    {
                        string sFileOnly = Path.GetFileName(rItem.OrigName);
                        string sFilePath = Path.GetDirectoryName(zDestPath);
                        Manager.WriteLog("NewPath => " + AppendBS(sFilePath) + sFileOnly, 3);
                        if (File.Exists(AppendBS(sFilePath) + sFileOnly))
                        {
                            zDestPath = AppendBS(sFilePath) + sFileOnly;
                            if (rItem.LPathID > 0)
                            {
                                string sOrigPath = get_LongPathName(rItem.LPathID);
                                Manager.WriteLog("sOrigPath => " + sOrigPath, 3);
                                if (!String.IsNullOrEmpty(sOrigPath))
                                {
                                    string sNewLocation = "";
                                    // With a custom restore location, the drive part of the
                                    // original path is dropped: three characters when the location
                                    // ends in a backslash, two otherwise. For example,
                                    // C:\data\f.txt with either E:\r\ or E:\r becomes
                                    // E:\r\data\f.txt.
                                    if (!string.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                    {
                                        if (Filters.Restore_Location.EndsWith(@"\"))
                                            sNewLocation = Filters.Restore_Location + sOrigPath.Substring(3);
                                        else
                                            sNewLocation = Filters.Restore_Location + sOrigPath.Substring(2);
                                    }
                                    else
                                        sNewLocation = sOrigPath;

                                    Manager.WriteLog("sNewDest => " + sNewLocation, 3);
                                    check_Directory_Exist(Path.GetDirectoryName(sNewLocation));
                                    // The file is copied first. The temp result is deleted only
                                    // after the copy is confirmed to exist, so a failed copy keeps
                                    // the only unpacked file.
                                    File.Copy(zDestPath, sNewLocation, true);
                                    if (File.Exists(sNewLocation))
                                    {
                                        Manager.WriteLog("DELE => " + zDestPath, 3);
                                        File.Delete(zDestPath);
                                        zDestPath = sNewLocation;
                                        zSplit.RStatus = (int)StagingMethods.ST_MOVED;
                                        if (bBase == false)
                                        {
                                            rItem.DCMP_DEST = zDestPath;
                                            rItem.Stage = (int)StagingMethods.ST_MOVED;
                                        }
                                        else
                                        {
                                            rItem.bsDCMP_DEST = zDestPath;
                                            rItem.bsStage = (int)StagingMethods.ST_MOVED;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // This log shows DCMP_DEST in both modes.
                    Manager.WriteLog(iDCMP_STATUS + " => DCMP_DEST     => " + zCatalog_Info + rItem.DCMP_DEST, 3);
                    Manager.WriteLog(iDCMP_STATUS + " => DestPath(F)   => " + zCatalog_Info + " Base: " + bBase + " => " + zDestPath, 3);

                    try
                    {
                        // The entry is looked up again without the failed filter, so the status
                        // and paths below are written to the first entry matching the id.
                        if (bBase == true)
                            rItem = cRestoreList.FirstOrDefault((RestoreList obj) => obj.bsCatID == lngCatID);
                        else
                            rItem = cRestoreList.FirstOrDefault((RestoreList x) => x.CatID == lngCatID);
                    }
                    catch { }
                    // Success requires status 2 and an existing output file. Either one alone
                    // leads to the failure branch.
                    if (iDCMP_STATUS == 2 && File.Exists(zDestPath))
                    {
                        if (bBase == false)
                        {
                            rItem.DCMP_DEST = zDestPath;
                            rItem.DCMP_STATUS = 2;
                            rItem.Stage = (int)StagingMethods.ST_MOVED;
                        }
                        else
                        {
                            rItem.bsDCMP_DEST = zDestPath;
                            rItem.bsDCMP_STATUS = 2;
                            rItem.bsStage = (int)StagingMethods.ST_MOVED;
                        }
                        // Every chunk of the id, whatever its status, is marked moved and its temp
                        // output deleted. In base mode that includes bsDCMP_SOURCE, which holds
                        // the same path.
                        List<Split_List> SplitItems = this.SplitRestoreList.FindAll(OBJ => OBJ.SplitCatID == lngCatID);
                        if (SplitItems != null)
                        {
                            foreach (Split_List items in SplitItems)
                            {
                                try
                                {
                                    items.RStatus = (int)StagingMethods.ST_MOVED;
                                    if (File.Exists(items.DCMP_SOURCE))
                                    {
                                        Manager.WriteLog("DELETING(Chunks) : " + items.DCMP_SOURCE, 3);
                                        File.Delete(items.DCMP_SOURCE);
                                    }
                                }
                                catch { }
                            }
                        }
                        try
                        {
                            if (File.Exists(zSplit.DCMP_SOURCE))
                            {
                                Manager.WriteLog("DELETING(Chunk) : " + zSplit.DCMP_SOURCE, 3);
                                // The forced collection and wait let objects still awaiting
                                // finalization release any handle on the zip chunk before it is
                                // deleted. Failures are logged rather than ignored.
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                File.Delete(zSplit.DCMP_SOURCE);
                            }
                        }
                        catch (Exception domEx) { Manager.WriteLog("Excp(del) - " + domEx.Message.ToString(), 0); }

                    }
                    else
                    {
                        if (iDCMP_STATUS != 2) Manager.WriteLog("Failed(Decompress) : " + zDestPath, 0);
                        else if (!File.Exists(zDestPath)) Manager.WriteLog("File not exist(DcmpChunks) : " + zDestPath);
                        // Setting the stage to ST_ALLDONE means the hand-off check in
                        // decrypt_Chunks, which needs ST_DECRYPTED, does not start decompression
                        // again.
                        if (bBase == true)
                        {
                            rItem.bsDECOMPESS_FAILED = true;
                            rItem.bsStage = (int)StagingMethods.ST_ALLDONE;
                        }
                        else
                        {
                            rItem.DECOMPESS_FAILED = true;
                            rItem.Stage = (int)StagingMethods.ST_ALLDONE;
                        }

                    }
                }
                else
                {
                    // Without a zip chunk, the main Stage is set back to ST_DECRYPTED, in both
                    // modes. If no entry matches, this throws and the outer catch logs it.
                    RestoreList cItem = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID);
                    cItem.Stage = (int)StagingMethods.ST_DECRYPTED;
                    Manager.WriteLog("ChunkItem null - " + lngCatID, 2);
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(decompress_Chunks) - " + Ex.Message.ToString(), 0);
            }
        }
        #endregion

        #region Update_Chunk_Status()

        /// <summary>
        /// Returns true only when set_Data gives a positive result for each statement it runs. For
        /// example, with Access and a non-base call with a catalog id above zero, both the CATALOG
        /// and the SPLIT_DATA update must succeed.
        /// </summary>
        private Boolean Update_Chunk_Status(long lngSplitID, int iRStatus, long lngCatID, Boolean bBase)
        {
            Boolean bRtn = false;
            try
            {
                // By default only the chunk row is updated. A non-base call with a positive
                // catalog id updates the catalog row and the chunk row in one batch.
                string sSQL = "UPDATE [SPLIT_DATA] SET [RStatus] = " + iRStatus + " WHERE [SplitID] = " + lngSplitID;
                if (bBase == false && lngCatID > 0) sSQL = "UPDATE [CATALOG] SET [RStatus] = " + iRStatus + " WHERE [ID] = " + lngCatID + "; " +
                                                           "UPDATE [SPLIT_DATA] SET [RStatus] = " + iRStatus + " WHERE [SplitID] = " + lngSplitID;
                // A split id of 0 with status 0 replaces the statement with one that sets the
                // catalog row's RStatus to 15.
                if (lngSplitID == 0 && iRStatus == 0) sSQL = "UPDATE [CATALOG] SET [RStatus] = 15 WHERE [ID] = " + lngCatID;

                // Access does not accept several statements in one command, so the two updates run
                // separately here. In this branch, base calls and a catalog id of 0 or below run
                // nothing and return false. Those are also the cases where the status-15 statement
                // is replaced.
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    if (bBase == false && lngCatID > 0)
                    {
                        sSQL = "UPDATE [CATALOG] SET [RStatus] = " + iRStatus + " WHERE [ID] = " + lngCatID;
                        if (set_Data(sSQL) > 0)
                        {
                            sSQL = "UPDATE [SPLIT_DATA] SET [RStatus] = " + iRStatus + " WHERE [SplitID] = " + lngSplitID;
                            if (set_Data(sSQL) > 0)
                            {
                                bRtn = true;
                            }
                        }
                    }
                }
                else
                {
                    if (set_Data(sSQL) > 0)
                    {
                        bRtn = true;
                    }
                }
            }
            catch (StackOverflowException) { Manager.WriteLog("Excp(SOE)(UCS)"); Force_Resume(); }
            catch (OutOfMemoryException) { Manager.WriteLog("Excp(OME)(UCS)"); Force_Resume(); }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(Update_Chunk_Status) - " + Ex.Message.ToString(), 0);
            }

            return (bRtn);
        }

        #endregion

        #region XceedAES_MultiCore_Flow()

        private void XceedAES_MultiCore_Flow()
        {
            try
            {
                short iMaxCount = Convert.ToInt16(2);
                if (iMaxCount == 0) iMaxCount = 10;
                // SetMaxThreads applies to the whole process, so this call affects every
                // ThreadPool user, not only this form.
                ThreadPool.SetMaxThreads(1, 1);
                Manager.WriteLog("Calling XceedAES_MultiCore_Flow()...");
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(XceedAES_MultiCore_Flow) - " + Ex.Message.ToString(), 0);
            }
        }
        #endregion

        #region Increment_Filename_If_Exists()

        /// <summary>
        /// When the file exists and only the most recent version is not wanted, it tries
        /// name(1).ext, name(2).ext and so on until a free name is found. For example, if a.txt and
        /// a(1).txt both exist, the result is a(2).txt. Numbering always starts from the given
        /// name, so an input of a(1).txt gives a(1)(1).txt. In other cases the name is returned
        /// unchanged.
        /// </summary>
        private string Increment_Filename_If_Exists(string sDestFilename)
        {
            try
            {
                if (File.Exists(sDestFilename) && !Filters.Most_Recent_Version)
                {
                    string sPath = Path.GetDirectoryName(sDestFilename);
                    string sFileName = Path.Combine(sPath, Path.GetFileNameWithoutExtension(sDestFilename));
                    string sExt = Path.GetExtension(sDestFilename);
                    int i = 0;
                    while (File.Exists(sDestFilename))
                    {
                        i++;
                        sDestFilename = string.Format("{0}({1}){2}", sFileName, i, sExt);
                        Manager.WriteLog("Increment_Filename_If_Exists - " + sDestFilename, 3);
                    }
                }
            }
            catch (Exception Ex)
            {
                // After an error, the last name tried is returned, which may be an existing file.
                Manager.WriteLog("Excp(Increment_Filename_If_Exists) - " + Ex.Message, 0);
            }
            return sDestFilename;
        }
        #endregion
    }
}
