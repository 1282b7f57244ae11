/*
 * Copies one file that needs neither encryption nor compression into each enabled staging target
 * under its EncryptedName, then records the result in the catalog databases and the shared
 * preparation counters. With any local, cloud or C2D target enabled, the file can go to the
 * TempPath cache, the C2D temp path, the cloud path and the local path, as the bIs*Trans flags and
 * non-empty paths select. For VSS items, the snapshot is moved back to VssOriginalFilename once
 * and every target copies from there. The matching Catalog_Temp row is then updated or deleted
 * over the shared oleDB connection, which is closed and disposed afterwards; non-server transfers
 * also insert the row into the primary catalog and maintain patch records. Byte totals and
 * mcPrepSet counts drive the end-of-preparation flags, and a failure either hands the item back
 * for a retry or records it as not prepared and removes its catalog entry.
 */
using System;
using System.Data;
using System.Linq;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// CompItem's OriginalName, SubFolder and EncryptedName are dereferenced on every path, so
        /// they must be non-null before the call; SubFolder always has its "/" characters stripped
        /// before it becomes part of a target path.
        /// </summary>
        private void Copy_No_Enc_Comp_Files_old1(cFile CompItem)

        {
            // Debug output is written only when strNpLog is exactly "Prep", "PrepP" or "True";
            // this is an ordinal, case-sensitive comparison, and every debug block below uses the
            // same three-way test.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
            {
                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: Begin", 0, 2);
            }

            // Set from the Plugin column of the Catalog_Temp row; it later decides whether
            // ResetArchieveBit runs for the source file.
            bool IsPluginFile=false;

            // Holds whichever SQL text was assigned last. In the non-server transfer path it is
            // reassigned several times, and only the final assignment reaches ExecuteNonQuery.
            string strSQLCom= string.Empty;

            
            
            
            // Created here if missing so that the counters updated at the end, and the decrement
            // and increment calls in the catch block, always have an object to work on.
            if (mcPrepSet == null) 
            {
                mcPrepSet = new cPrepSet();
            }

            try
            {
                // Recomputed at the end of the try block, where a fallback to the item's stored
                // sizes covers a source file that no longer exists.
                long prepsize;
                // This branch serves runs with a local, cloud or C2D target and may also fill the
                // server cache; the else branch handles runs with none of these targets and writes
                // only to the cache.
                if ((bIsLocalTrans || bIsCloudTrans || bIsC2DTrans))
                {
                    // Copy the data into the temp location

                    string DestinationLocation = string.Empty;

                    // Each enabled target whose path is non-empty gets its subfolder directory,
                    // with all slashes removed: SubFolder "/Docs/Sub/" becomes "DocsSub".
                    // DestinationLocation keeps the last assignment, so with all three targets
                    // enabled it holds the local one; it is used only for logging.
                    if (bIsC2DTrans && TempPathLocation_C2D != "")
                    {
                        DestinationLocation = AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "")  ;
                        if (!(System.IO.Directory.Exists(DestinationLocation)))
                        {
                            System.IO.Directory.CreateDirectory(DestinationLocation);
                        }
                    }

                    if (bIsCloudTrans && CloudPath != "")
                    {
                        DestinationLocation = AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "");
                        if (!(System.IO.Directory.Exists(DestinationLocation)))
                        {
                            System.IO.Directory.CreateDirectory(DestinationLocation);
                        }
                    }

                    if (bIsLocalTrans && LocalPath != "")
                    {
                        DestinationLocation = AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "");
                        if (!(System.IO.Directory.Exists(DestinationLocation)))
                        {
                            System.IO.Directory.CreateDirectory(DestinationLocation);
                        }
                    }

                    // The logs only report the paths of targets that passed the same flag and
                    // non-empty checks as the directory creation above.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        if (bIsC2DTrans && TempPathLocation_C2D != "")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: TempPathLocation_C2D = " + TempPathLocation_C2D.ToString(), 0, 2);
                        }
                        if (bIsCloudTrans && CloudPath != "")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CloudPath = " + CloudPath.ToString(), 0, 2);
                        }
                        if (bIsLocalTrans && LocalPath != "")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: LocalPath = " + LocalPath.ToString(), 0, 2);
                        }
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: Destination Location = " + DestinationLocation.ToString(), 0, 2);
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
                    }
                    // When a server transfer runs alongside the other targets, the file is also
                    // placed at AppendBS(TempPath) + "Cache\\" + AppendBS(subfolder) +
                    // EncryptedName. Copy passes overwrite = true, so a rerun replaces an existing
                    // cache copy rather than failing.
                    if (bIsServerTrans)
                    {
                        // A non-VSS item is read directly from OriginalName.
                        if (CompItem.VssBackupRequired == false)
                        {

                            if (!(System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))))
                            {
                                System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
                            }

                            System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
                        }
                        else
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                            }
                            // Restores the snapshot file to VssOriginalFilename before copying. If
                            // that destination already exists, File.Move raises an IOException; on
                            // Windows its message is the one the outer catch treats as a retry.
                            System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);

                            if (!(System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))))
                            {
                                System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
                            }

                            System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
                        }
                    }
        
                    // The target is built as AppendBS(TempPathLocation_C2D), then the stripped
                    // subfolder, a backslash and EncryptedName. For example, SubFolder "/Docs/"
                    // and name "a.dat" end in "Docs\a.dat" inside the directory created above.
                    if (bIsC2DTrans && TempPathLocation_C2D != "")
                    {
                        if (CompItem.VssBackupRequired == false)
                        {
                            //To log the information about preparation of files.
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC - Nonvss - C2D - TargetFile = " + AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, 0, 2);
                            }
                            System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPathLocation_C2D)  + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
                        }
                        else
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC - C2D - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] NEC - C2D - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                            }
                            // If server transfer has already restored this same file,
                            // VssBackupFile no longer exists, so the Move is skipped. The same
                            // applies to the cloud and local restores below.
                            if (!bIsServerTrans)
                                System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                            // The copy reads the restored VssOriginalFilename, whichever block
                            // performed the move.
                            System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
                        }

                    }
                    if (bIsCloudTrans && CloudPath != "")
                    {
                        if (CompItem.VssBackupRequired == false)
                        {
                            //To log the information about preparation of files.
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC - Nonvss - Cloud - TargetFile = " + AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, 0, 2);
                            }
                            System.IO.File.Copy(CompItem.OriginalName, AppendBS(CloudPath)  + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
                        }
                        else
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC - Cloud - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] NEC - Cloud - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                            }
                            // The guard lists exactly the earlier blocks that would already have
                            // moved the file, so adding a new target ahead of this one means
                            // extending this condition and the matching one in the local block.
                            if (!(bIsServerTrans || (bIsC2DTrans && TempPathLocation_C2D != "")))
                                System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                            System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
                        }

                    }
                    if (bIsLocalTrans && LocalPath != "")
                    {
                        //To log the information about preparation of files.
                        if (CompItem.VssBackupRequired == false)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC - Nonvss - Local - TargetFile = " + AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, 0, 2);
                            }
                            System.IO.File.Copy(CompItem.OriginalName, AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
                        }
                        else
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC - Local - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] NEC - Local - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                            }
                            // With only the local target enabled, the move happens here. With the
                            // cloud or C2D target also enabled, those blocks have already moved
                            // the file and this block only copies it.
                            if (!(bIsServerTrans || (bIsC2DTrans && TempPathLocation_C2D != "") || (bIsCloudTrans && CloudPath != "")))
                                System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                            System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
                        }
                    }

                    // In multiprocessor mode, the method ends right after the copies. The catalog
                    // work, byte totals, mcPrepSet counts and completion check below are not
                    // performed for this item here.
                    if (Multiprocessor == true)
                        return;

                    // update the catalog database information
                    prepsize = new System.IO.FileInfo(CompItem.OriginalName.ToString()).Length;

                    // update the db info
                    try
                    {
                        // prepsize was already read from OriginalName above, before the plugin
                        // branch further down can delete that file.
                        string ful_filename = string.Empty;
                        // The Catalog_Temp StoreName column is matched against the value
                        // FileNameOnly returns for EncryptedName.
                        ful_filename = FileNameOnly(CompItem.EncryptedName.ToString());
                        DataTable objNewdt = new DataTable();
                        // Non-server transfers fetch the pending row (ProcessStage '0') before
                        // changing it, so it can be inserted into the primary catalog. The filter
                        // uses sSubFolderforCompress rather than CompItem.SubFolder, and single
                        // quotes are doubled: "O'Neil.txt" becomes "O''Neil.txt".
                        if (bIsServerTrans == false)
                        {
                            strSQLCom = "Select * from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + ful_filename.Replace("'", "''") + "'";
                            objNewdt = GetCatalogTempforInsert(strSQLCom);
                            // Cleared so the SELECT text cannot be executed by mistake if no later
                            // assignment happens.
                            strSQLCom = "";
                        }
                        // The finally block below closes and disposes oleDB after every command,
                        // so each call finds it not Open and calls Initiate_TempDB_Connection
                        // again.
                        if (oleDB.State != ConnectionState.Open)
                        {
                            Initiate_TempDB_Connection();
                        }
                        // oleDBCom runs the single statement left in strSQLCom once the branches
                        // below have finished.
                        System.Data.OleDb.OleDbCommand oleDBCom = new System.Data.OleDb.OleDbCommand();
                        System.Data.OleDb.OleDbCommand oleDBCom1 = new System.Data.OleDb.OleDbCommand();

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
                        }

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name = " + CompItem.EncryptedName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name updated = " + ful_filename.ToString(), 0, 2);
                        }

                        // A server transfer marks the row Status=1 and ProcessStage='2' and leaves
                        // it in Catalog_Temp. The non-server values (Status=2, ProcessStage='4')
                        // are mirrored into objNewdt below, and this text is later replaced by the
                        // Delete.
                        if (bIsServerTrans == false)
                        {
                            strSQLCom = "Update [Catalog_Temp] Set PrepSize=" + prepsize + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + ful_filename.Replace("'", "''") + "'";
                        }
                        else
                        {
                            strSQLCom = "Update [Catalog_Temp] Set PrepSize=" + prepsize + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + ful_filename.Replace("'", "''") + "'";
                        }
                        if (bIsServerTrans == false)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - CompItem.PluginName = " + CompItem.PluginName.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] - CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                            }
                            // For plugin items, the source at OriginalName is removed once it has
                            // been copied. Any failure is swallowed, so the file still counts as
                            // prepared, and the final size read falls back to the stored sizes
                            // when the file is gone.
                            if (!string.IsNullOrEmpty(CompItem.PluginName))
                            {
                                try
                                {
                                    if (System.IO.File.Exists(CompItem.OriginalName.ToString()))
                                    {
                                        System.IO.File.Delete(CompItem.OriginalName.ToString());
                                    }
                                }
                                catch
                                {
                                    // Nothing to do for exception outside this block. So ignoring.
                                }
                            }
                            // The fetched row is stamped with the same prepared state as the
                            // UPDATE text, plus LongPathID=0, so the primary catalog insert
                            // carries it. A failure here, such as a missing column, is only
                            // logged.
                            if (objNewdt != null && objNewdt.Rows.Count > 0)
                            {
                                try
                                {
                                    objNewdt.Rows[0]["PrepSize"] = prepsize;
                                    objNewdt.Rows[0]["PrepResult"] = 0;
                                    objNewdt.Rows[0]["EncryptMethod"] = 1;
                                    objNewdt.Rows[0]["TrfResult"] = 0;
                                    objNewdt.Rows[0]["Status"] = 2;
                                    objNewdt.Rows[0]["LongPathID"] = 0;
                                    objNewdt.Rows[0]["ProcessStage"] = "4";
                                }
                                catch (Exception exMaxDt)
                                {
                                    clsLog.WriteLog("[Debug Prep] - EncFinished - Update Datatable(objNewdt) Ex = " + exMaxDt.ToString(), 0, 1);
                                }
                            }
                            else
                            {
                                clsLog.WriteLog("[Debug Prep] - EncFinished - objNewdt.Rows.Count = 0", 0, 2);
                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug Prep] - bBitBackup = " + bBitBackup.ToString(), 0, 2);
                            }
                            bool bIns = false;
                            string strFname = "";
                            string BasePatchName = "";
                            Int64 iLPath = 0;
                            // Rows[0] is read here even when the count check above found no rows.
                            // In that case the IndexOutOfRange is passed on by the surrounding
                            // catch to the outer one, which counts the file as not prepared.
                            strFname = objNewdt.Rows[0]["FileName"].ToString();
                            BasePatchName = objNewdt.Rows[0]["FileName"].ToString();
                            // When LPathID is greater than 0, the name used for the archive-bit
                            // reset comes from GetFileName_256 instead of the FileName column. An
                            // empty LPathID makes Convert.ToInt64 throw; like a missing row, that
                            // ends in the outer catch.
                            iLPath = System.Convert.ToInt64(objNewdt.Rows[0]["LPathID"].ToString());
                            if (iLPath > 0)
                                BasePatchName = GetFileName_256(iLPath);
                            //Insert file information in Catalog database.
                            if (InsertPrimaryCatalogforTransBatch(objNewdt, 0) == false)
                            {
                                // The second call is a single retry. bIns is true if either
                                // attempt returns true; if both return false, the archive-bit
                                // reset and the patch bookkeeping are skipped.
                                if (InsertPrimaryCatalogforTransBatch(objNewdt, 0) == true)
                                {
                                    bIns = true;
                                }
                            }
                            else
                            {
                                bIns = true;
                            }
                            // A non-empty Plugin column marks a plugin file. Any error while
                            // reading the column is treated as non-plugin.
                            if (objNewdt != null && objNewdt.Rows.Count > 0)
                            {
                                try
                                {
                                    if (String.IsNullOrEmpty(objNewdt.Rows[0]["Plugin"].ToString()))
                                    {
                                        IsPluginFile = false;
                                    }
                                    else
                                    {
                                        IsPluginFile = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    IsPluginFile = false;
                                }
                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - bIns = " + bIns.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - filename = " + CompItem.OriginalName.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - sFname = " + strFname.ToString(), 0, 2);
                            }


                            // Follow-up work happens only after the row has reached the primary
                            // catalog.
                            if (bIns)
                            {
                                // Only non-plugin files get their archive bit reset, using
                                // BasePatchName, which may be the long name resolved above.
                                if (!(IsPluginFile))
                                {
                                    ResetArchieveBit(BasePatchName);
                                }

                                // For bit backups, the patch record for this file is looked up in
                                // objDTpatch and then inserted or updated.
                                if (bBitBackup)
                                {
                                    if (objDTpatch != null && objDTpatch.Rows.Count > 0)
                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = " + objDTpatch.Rows.Count.ToString(), 0, 2);
                                        }
                                    }
                                    else
                                    { if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = 0", 3, 2); } }
                                    string BasePatchName1 = "";
                                    string strLastBaseName = "";
                                    int iPatchCount = 0;
                                    int iPatchStatus = 0;

                                    try
                                    {
                                        // Matches rows whose FileName equals strFname with an
                                        // ordinal comparison. CopyToDataTable throws
                                        // InvalidOperationException when nothing matches, and a
                                        // null objDTpatch also throws. In both cases exBitBk only
                                        // logs, and neither InsertPatch nor UpdatePatch runs.
                                        EnumerableRowCollection<DataRow> results = from myRow in objDTpatch.AsEnumerable()
                                                                                   where myRow.Field<string>("FileName") == strFname
                                                                                   select myRow;

                                        if (results != null)
                                        {
                                            DataTable dt1 = results.CopyToDataTable();
                                            if (dt1 != null && dt1.Rows.Count > 0)
                                            {
                                                // If several rows match, only the first one supplies
                                                // the patch values.
                                                BasePatchName1 = Convert.ToString(dt1.Rows[0]["BasePatchName"] ?? "");
                                                strLastBaseName = Convert.ToString(dt1.Rows[0]["LastBaseName"] ?? "");
                                                iPatchCount = Convert.ToInt32(dt1.Rows[0]["PatchCount"] ?? "0");
                                                iPatchStatus = Convert.ToInt32(dt1.Rows[0]["PatchStatus"] ?? "0");
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - BasePatchName = " + BasePatchName1, 3, 2);
                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - LastBaseName = " + strLastBaseName, 3, 2);
                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchCount = " + iPatchCount.ToString(), 3, 2);
                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchStatus = " + iPatchStatus.ToString(), 3, 2);
                                                }
                                            }
                                        }

                                        // The comparison ignores case, so "ins" or "Ins" leads to
                                        // InsertPatch; any other LastBaseName, including an empty
                                        // one, leads to UpdatePatch. Both calls receive strFname
                                        // as the file name argument twice.
                                        if (strLastBaseName.ToUpper() == "INS")
                                        {
                                            InsertPatch(SetID, strFname, Extension, BasePatchName1, strLastBaseName, iPatchCount, iPatchStatus, strFname);
                                        }
                                        else
                                        {
                                            UpdatePatch(SetID, strFname, Extension, BasePatchName1, strLastBaseName, iPatchCount, iPatchStatus, strFname);
                                        }
                                    }
                                    catch (Exception exBitBk)
                                    {
                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() exc = " + exBitBk.Message.ToString(), 0, 1);
                                    }
                                }
                            }
                            // Once the primary catalog has been handled, the non-server path
                            // deletes the pending temp row instead of updating it. This Delete is
                            // the statement that executes for non-server runs.
                            strSQLCom = "Delete from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + ful_filename.Replace("'", "''") + "'";
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Update Query = " + strSQLCom.ToString(), 0, 2);
                        }
                        // strSQLCom now holds the server-mode UPDATE or the non-server DELETE.
                        oleDBCom.Connection = oleDB;
                        oleDBCom.CommandText = strSQLCom;
                        try
                        {
                            int rowsAffected;
                            rowsAffected = oleDBCom.ExecuteNonQuery();
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files : Update Result = " + rowsAffected.ToString(), 0, 2);
                            }
                        }
                        catch (Exception exCopyNoEncComp)
                        {
                            // Three database messages, matched case-insensitively, are also stored
                            // in sPrep_DBError and written to the session info; every error is
                            // logged. Nothing is rethrown, so the file is still counted as
                            // prepared.
                            if ((
                   exCopyNoEncComp.Message.ToString().ToLower().Contains("system resource exceeded"))
               || (
                  exCopyNoEncComp.Message.ToString().ToLower().Contains("unspecified error"))
               || (
                  exCopyNoEncComp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sPrep_DBError = exCopyNoEncComp.Message.ToString();
                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
                            clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Update Error = " + exCopyNoEncComp.ToString(), 0, 1);
                        }
                        finally
                        {
                            // Runs whether the command succeeded or failed, so the shared
                            // connection never stays open between files.
                            oleDB.Close();
                            oleDB.Dispose();
                        }
                        try
                        {
                            // Disposal errors go through the same message filter but are otherwise
                            // ignored.
                            objNewdt.Dispose();
                        }
                        catch (Exception exobj)
                        {
                            if ((
                   exobj.Message.ToString().ToLower().Contains("system resource exceeded"))
               || (
                  exobj.Message.ToString().ToLower().Contains("unspecified error"))
               || (
                  exobj.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sPrep_DBError = exobj.Message.ToString();
                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
                        }
                    }

                    catch (Exception exlocalTrans)
                    {
                        // The same message filter is applied here. Unlike the inner catches, this
                        // one rethrows, so a failure anywhere in the catalog step reaches the
                        // outer catch and the item is counted as not prepared or retried.
                        if ((
                exlocalTrans.Message.ToString().ToLower().Contains("system resource exceeded"))
            || (
               exlocalTrans.Message.ToString().ToLower().Contains("unspecified error"))
            || (
               exlocalTrans.Message.ToString().ToLower().Contains("could not update; currently locked")))
                        {
                            sPrep_DBError = exlocalTrans.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Catalog Error = " + exlocalTrans.ToString(), 0, 1);
                        throw;
                    }
                }

                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: TempPath = " + TempPath.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
                    }
                    // With no local, cloud or C2D target, the file goes only to the TempPath
                    // cache, using the same path layout as the server copy above; Multiprocessor
                    // is not checked in this branch.
                    if (CompItem.VssBackupRequired == false)
                    {
                        if (!(System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))))
                        {
                            System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
                        }
                        System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                        }
                        // Same move as the server path; an existing VssOriginalFilename leads to
                        // the retry case in the outer catch.
                        System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                        if (!(System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))))
                        {
                            System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
                        }
                        System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
                    }
                    // update the catalog database information

                    prepsize = new System.IO.FileInfo(CompItem.OriginalName.ToString()).Length;
                    // update the db info
                    try
                    {
                        // oleDB is re-initialised for the same reason as in the transfer branch:
                        // the finally below disposes it.
                        if (oleDB.State != ConnectionState.Open)
                        {
                            Initiate_TempDB_Connection();
                        }
                        System.Data.OleDb.OleDbCommand oleDBCom = new System.Data.OleDb.OleDbCommand();
                        System.Data.OleDb.OleDbCommand oleDBCom1 = new System.Data.OleDb.OleDbCommand();
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
                        }
                        string ful_filename = string.Empty;
                        ful_filename = FileNameOnly(CompItem.EncryptedName.ToString());
                        if (strNpLog == "Prep" || strNpLog =="PrepP" || strNpLog =="True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name = " + CompItem.EncryptedName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name updated = " + ful_filename.ToString(), 0, 2);
                        }
                        // This path sets Status=2 and ProcessStage='2' without touching TrfResult.
                        // The row stays in Catalog_Temp, and no primary catalog insert or patch
                        // handling takes place.
                        strSQLCom = "Update [Catalog_Temp] Set PrepSize=" + prepsize + ",PrepResult=0,Status=2,EncryptMethod=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + ful_filename.Replace("'", "''") + "'";
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Update Query = " + strSQLCom.ToString(), 0, 2);
                        }
                        oleDBCom.Connection = oleDB;
                        oleDBCom.CommandText = strSQLCom;
                        try
                        {
                            int rowsAffected;
                            rowsAffected = oleDBCom.ExecuteNonQuery();
                            if (strNpLog == "Prep" || strNpLog =="PrepP" || strNpLog =="True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files : Update Result = " + rowsAffected.ToString(), 0, 2);
                            }
                        }
                        catch (Exception exUpdateResult)
                        {
                            // The error is filtered and logged but not rethrown, so the item
                            // continues to the counters below.
                            if ((
                    exUpdateResult.Message.ToString().ToLower().Contains("system resource exceeded"))
                || (
                   exUpdateResult.Message.ToString().ToLower().Contains("unspecified error"))
                || (
                   exUpdateResult.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sPrep_DBError = exUpdateResult.Message.ToString();
                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
                            clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Update Error = " + exUpdateResult.ToString(), 0, 1);
                        }
                        finally
                        {
                            oleDB.Close();
                            oleDB.Dispose();
                        }

                    }
                    catch (Exception exCopy_No_Enc_Comp_Files)
                    {
                        // This catch does not rethrow, so in this branch even a connection failure
                        // leaves the file counted as prepared.
                        if ((
                 exCopy_No_Enc_Comp_Files.Message.ToString().ToLower().Contains("system resource exceeded"))
             || (
                exCopy_No_Enc_Comp_Files.Message.ToString().ToLower().Contains("unspecified error"))
             || (
                exCopy_No_Enc_Comp_Files.Message.ToString().ToLower().Contains("could not update; currently locked")))
                        {
                            sPrep_DBError = exCopy_No_Enc_Comp_Files.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Catalog Error = " + exCopy_No_Enc_Comp_Files.ToString(), 0, 1);
                    }
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                {
                    clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: File Prepared = " + CompItem.OriginalName.ToString(), 0, 2);
                }
                try
                {
                    // If OriginalName is gone, for example a plugin source deleted above,
                    // CompressedSize is used when it is positive, otherwise OriginalSize. With
                    // CompressedSize 0 and OriginalSize 4096, prepsize becomes 4096.
                    prepsize = new System.IO.FileInfo(CompItem.OriginalName.ToString()).Length;
                }
                catch
                {
                    if (CompItem.CompressedSize > 0)
                    {
                        prepsize = CompItem.CompressedSize;
                    }
                    else
                    {
                        prepsize = CompItem.OriginalSize;
                    }
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalSize = " + CompItem.OriginalSize.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.CompressedSize = " + CompItem.CompressedSize.ToString(), 0, 2);
                    }
                }
                // All three byte totals grow by the same prepsize.
                mlngBytesPrepared += prepsize;
                lngBytesPrepared = lngBytesPrepared + prepsize;
                lngCBytesPrepared = lngCBytesPrepared + prepsize;
                // mcPrepSet was created at the top if it was missing.
                if (mcPrepSet != null)
                {
                    mcPrepSet.IncrementFilesPrepared();
                }
                mlngFilesPrepared += 1;
                clsLog.WriteLog("File Prepared-[CNoENoC] [FileName] = [" + mlngFilesPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 3, 3);
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - Backup Finished: [FilesPrepared] " + mcPrepSet.FilesPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2);
                }
                // Preparation ends when prepared and not-prepared files together reach the
                // selected count. For example, 98 prepared plus 2 not prepared with
                // mlngFilesSelected = 100 sets the flags on this call; the >= also covers counts
                // that overshoot.
                if (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - bTransTmr[Copy_No_Enc_Comp_Files] = true", 0, 2);
                    }
                    bPrepTmr = true;
                    bTransTmr = true;
                    bIsStartScan = false;
                    bIsMdbFileProcess = false;
                    // The status is left as "Ready"; "Completed" is overwritten on the next line.
                    PreprationStatus = "Completed";
                    PreprationStatus = "Ready";
                    clsLog.WriteLog("All files prepared.(Copy_No_Enc_Comp_Files)", 3, 2);
                }
                // Records the subfolder of the last file that reached this point without an
                // exception.
                PrepSubFolder = CompItem.SubFolder;
            }
            catch (Exception e)
            { 
                // Matched by message text. The item is handed back instead of failing: InProgress
                // is cleared, the loaded count is decremented, and currThreadCount drops by one
                // but never below zero. It is counted neither as prepared nor as not prepared, and
                // its catalog entry is kept.
                if (e.Message.Contains("Cannot create a file when that file already exists"))
                {
                    clsLog.WriteLog("Retrying compression of Open File: " + CompItem.OriginalName, 3, 2);
                    CompItem.InProgress = false;
                    mcPrepSet.DecrementFilesLoaded();
                    if (currThreadCount > 0)
                        currThreadCount--;
                }
                else
                {
                    // The audit log is checked first. If this file already has rows for SetID, no
                    // exception count, exception record or not-prepared count is added here, so a
                    // file is not counted twice.
                    DataTable objDT = new DataTable();
                    objDT = null;
                    string strSqlSelectBackupNP = "";

                    // This lookup uses SetID rather than lngSetID and runs against the main
                    // database through _ConnString_MainDB. Single quotes in the path are doubled.
                    strSqlSelectBackupNP = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + CompItem.OriginalName.Replace("'","''") + "'  ORDER BY [ID]";

                    objDT = getDataforBatch_OLDB(strSqlSelectBackupNP, "BackupAuditLog", _ConnString_MainDB);
                    if (objDT == null || objDT.Rows.Count <= 0)
                    {
                        // In multiprocessor mode, only lngExpCount and a warning are recorded.
                        // Otherwise the file also gets an exception record with code 53, both
                        // not-prepared counters, and its OriginalSize added to lngSkippedBytes.
                        if (Multiprocessor == true)
                        {
                            lngExpCount = lngExpCount + 1;
                            clsLog.WriteLog("WARN: " + e.Message.ToString() + " for File: " + CompItem.OriginalName.ToString(), 0, 1);
                        }
                        else
                        {
                            lngExpCount = lngExpCount + 1;
                            clsLog.WriteLog("WARN: " + e.Message.ToString() + " for File: " + CompItem.OriginalName.ToString(), 0, 1);
                            WriteException(SetID, Extension.ToString(), CompItem.OriginalName.ToString(), CompItem.OriginalName.ToString(), "Error in copying files", 53);
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 7", 0, 2);
                            }
                            mcPrepSet.IncrementFilesNotPrepared();
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - VIII", 0, 2);
                            }
                            mlngFilesNotPrepared += 1;
                            clsLog.WriteLog("File not prepared-[NOENOC] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 0, 4);
                            // OriginalSize is converted through its string form and added to the
                            // skipped total.
                            lngSkippedBytes += System.Convert.ToInt64(CompItem.OriginalSize.ToString());
                        }
                    }
                    clsLog.WriteLog("Exception during copying. " + e.Message + " File:" + CompItem.OriginalName, 0, 2);
                    try
                    {
                        // Any Dispose failure is ignored, including one caused by objDT being null
                        // after the lookup.
                        objDT.Dispose();
                    }
                    catch (Exception)
                    {
                        // Nothing to do for exception outside this block. So ignoring.
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog =="True")
                    {
                        clsLog.WriteLog("[Debug-Prep] Copy_No_Enc_Comp: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 0, 2);
                    }
                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[9] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 3, 2);
                    // The catalog entry is removed by CompressedName together with lngSetID and
                    // sSubFolderforCompress. CompressComplete is then set, so the item is marked
                    // finished even though it was not prepared.
                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, CompItem.CompressedName);
                    CompItem.CompressComplete = true;
                }
            }
        }



    }
}
