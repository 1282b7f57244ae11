/*
 * Takes a batch of restore items and finishes each one according to its Plugin value: SQL Server,
 * PostgreSQL/MySQL, Full Image Backup, Exchange Server, Hyper-V/VMBackup, or Exchange database
 * level. Items that carry a BBCatID are first gathered with their sibling chunks in the shared
 * cRestoreList. The SQL path unites those chunks once every piece is present and lets the database
 * restore go ahead only after a successful unite. Shared flags on Filters, Counters and the form
 * make sure only one restore of each kind runs at a time, and Delete_Data plus Stage 12 mark an
 * item as finished. Parallel_Plugin_Restore_Completed is set once the whole batch has been walked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.XPath;
using ADODB;
using Delimon.Win32.IO;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Npgsql;
using Npgsql.Logging;
using VssLibrary;
using Xceed.FileSystem;
using Xceed.Zip;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using System.Timers;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Items is the batch to work on, while every group count and lookup reads the shared
        /// cRestoreList. An item that is skipped or blocked by a busy flag keeps its stage, so
        /// whatever calls this again will see it unchanged. Nothing is returned; results go to item
        /// fields, shared flags, the log and Delete_Data.
        /// </summary>
        private void Parallel_Plugin_Restore(List<RestoreList> Items)
        {
            // This outer try covers the loop itself, and the inner try covers each item. One item
            // that throws is logged and the loop moves on to the next item.
            try
            {
                // Logs the batch size so each pass can be matched to its END line in the log.
                Manager.WriteLog("calling Parallel_Plugin_Restore() => START => " + Items.Count);

                // Each item is handled on its own in list order; later items can see stage and
                // flag changes made by earlier ones in the same pass.
                foreach (RestoreList item in Items)
                {
                    // An exception anywhere in one item's handling lands in the catch at the end
                    // of the loop body, and the remaining items still run.
                    try
                    {
                        // OrigSize is converted to a long before formatting, so a value that
                        // cannot convert throws here and the item is dropped from this pass
                        // through the per-item catch.
                        string strPrint = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";

                        // The log tag holds the stage, CatID and formatted size, for example
                        // "[S:8](1234) => (10 MB)".
                        string logPrint = "[S:" + item.Stage + "](" + item.CatID + ") => " + strPrint;

                        // Chunked items also carry their group id in the tag, so every log line
                        // for the group can be matched up.
                        if (item.BBCatID > 0)
                            logPrint = "[S:" + item.Stage + "](" + item.CatID + ") => " + strPrint + " => BBCatID => " + item.BBCatID;

                        // Chunk items whose stage is still below 8 are passed over in this pass.
                        // Items at stage 8 or above go into the unite logic, and items without a
                        // BBCatID go straight to the plugin branches.
                        Manager.WriteLog("=> ISS => PG => " + logPrint + " => " + item.Plugin, 3);
                        // Rsplit / Syravel File Backup for SQL only - to avoid duplicate update
                        if (item.BBCatID > 0 && item.Stage < 8)
                        {
                            // Nothing is changed on the item, so it is looked at again whenever
                            // this method next sees it.
                            continue;
                        }
                        else if (item.BBCatID > 0)
                        {
                            // Unite chunks
                            long lngBBCatID = item.BBCatID;
                            // From here on the item is one chunk of a BBCatID group, and the whole
                            // group is counted in cRestoreList, not just in Items.
                            Manager.WriteLog("=> ISS => PG => RS => " + logPrint + " => BBCatID => " + lngBBCatID + " => " + item.OrigName, 3);
                            // The chunk ending in .exe is remembered in RSExeFile so it can be
                            // found and deleted after a unite. Any other chunk at stage 8 is moved
                            // to 12 whatever its plugin, so the count of stage-12 members below
                            // includes it. An .exe chunk keeps its stage, so it stays the one
                            // member below 12.
                            try
                            {
                                // for RSplit, update the exe file name
                                if (item.OrigName.ToLower().EndsWith(".exe"))
                                    item.RSExeFile = item.OrigName;
                                else if (item.Plugin == "SQL Server" && item.Stage == 8)
                                    item.Stage = 12;
                                else if (item.Stage == 8)
                                    item.Stage = 12;
                            }
                            catch { }

                            long lng_RS_TotCount = cRestoreList.Count(obj => obj.BBCatID == lngBBCatID);
                            // BBChunkCount of 0 means it has not been filled in yet. The first
                            // group member to get here looks it up and then copies it to every
                            // member.
                            if (item.BBChunkCount == 0)
                            {
                                // A result of 0 or less from get_BBChunkCount counts as unknown
                                // and sends control to the fallback below.
                                long RS_ChunkCount = get_BBChunkCount(item.CatID);
                                if (RS_ChunkCount > 0)
                                {
                                    Manager.WriteLog("RS BBCatID => " + lngBBCatID + " => BBChunkCount => (" + RS_ChunkCount + "/" + lng_RS_TotCount + ")", 3);
                                }
                                else
                                {
                                    // Fallback: the number of group entries in cRestoreList stands
                                    // in for the chunk count. For example, 3 entries with the same
                                    // BBCatID give BBChunkCount = 3.
                                    RS_ChunkCount = lng_RS_TotCount;
                                    Manager.WriteLog("RS => " + logPrint + " => BBCatID => " + lngBBCatID + " => Unable to get BBChunkCount.", 0);
                                    Manager.WriteLog("RS => " + logPrint + " => BBCatID => " + lngBBCatID + " => BBChunkCount => (" + RS_ChunkCount + "/" + lng_RS_TotCount + ")", 3);
                                }

                                // Writing the value to every member of the group means later
                                // members skip the lookup and all agree on whether the group has
                                // one chunk or several.
                                List<RestoreList> RS_Items = cRestoreList.FindAll(obj => obj.BBCatID == lngBBCatID).ToList();
                                foreach (RestoreList obj in RS_Items)
                                {
                                    // RestoreList is used as a reference type here; setting the
                                    // field on each found object changes the entries held in
                                    // cRestoreList.
                                    obj.BBChunkCount = RS_ChunkCount;
                                }
                            }

                            // RS Stage
                            // total downloaded for a chunk => will keep increasing during retrying partially restored files
                            long lng_RS_Count = cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage == 8);
                            // Logs how many group members sit at stage 8 against the group size.
                            // These counts are for tracing only; the decisions below use other
                            // counts.
                            Manager.WriteLog("RS => " + logPrint + " => BBCatID => " + lngBBCatID + " => (" + lng_RS_Count + "/" + lng_RS_TotCount + ")", 3);

                            // total downloaded - in the case there are more than 1 chunk
                            long lng_RS_Count_Stage12 = cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage == 12);

                            // total downloaded for a chunk => will keep increasing during retrying partially restored files
                            long lng_RS_Count_DLD = cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage == 8);

                            // Members still below stage 8 are counted so the in-progress line can
                            // show what has not arrived yet.
                            long lng_RS_Count_NIP = cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage < 8);

                            lng_RS_TotCount = cRestoreList.Count(obj => obj.BBCatID == lngBBCatID);
                            // SQL Server chunks skip the unite until all other members are at
                            // stage 12 and the current item is the .exe chunk. Example: with 5
                            // members and 4 at stage 12, 4 + 1 == 5, so only the .exe item goes
                            // on. With 3 at stage 12, every SQL item is skipped. Other plugins
                            // unite when exactly one member of a multi-chunk group is still below
                            // stage 12.
                            Manager.WriteLog("RS => BBCatID(" + lngBBCatID + ") => (" + lng_RS_TotCount + "/" + lng_RS_Count_Stage12 + ") => InP => (" + lng_RS_Count_DLD + "/" + lng_RS_Count_NIP + ")");

                            // for SQL, don't unite yet, ;just wait till the exe file is downloaded
                            if (item.Plugin == "SQL Server" && ((lng_RS_Count_Stage12 + 1 != lng_RS_TotCount) || (lng_RS_Count_Stage12 + 1 == lng_RS_TotCount && !item.OrigName.ToLower().EndsWith(".exe"))))
                            {
                                // SQL restore is triggered while downloading the exe file
                                // DO nothing
                                continue;
                            }
                            else if (cRestoreList.Count(obj => obj.Stage < 12 && obj.BBCatID == lngBBCatID && obj.BBChunkCount > 1) == 1)
                            {
                                // The unite is guarded by the shared RS_UNITE_IN_PROGRESS flag, so
                                // only one group can be united at a time across everything that
                                // shares Filters.
                                Manager.WriteLog("=> ISS => PG => RS => RS_UNITE_IN_PROGRESS => " + Filters.RS_UNITE_IN_PROGRESS.ToString(), 3);
                                // When the flag is already set, this item only logs it and keeps
                                // its state, so it can try again on a later pass.
                                if (!Filters.RS_UNITE_IN_PROGRESS)
                                {
                                    // The flag is set before the unite starts and is cleared on
                                    // both the success path and the failure path below.
                                    Filters.RS_UNITE_IN_PROGRESS = true;
                                    // SQL Server unites into a fixed RSplit folder under
                                    // Restore_Location, so DCMP_DEST is rewritten first. Other
                                    // plugins unite into the DCMP_DEST they already have.
                                    if (item.Plugin == "SQL Server")
                                    {
                                        try
                                        {
                                            // Example: Restore_Location "D:\R" and OrigName
                                            // "C:\x\db.exe" give "D:\R\RSplit\db.exe". Any
                                            // exception leaves DCMP_DEST as it was.
                                            string sTempFile = System.IO.Path.Combine(Filters.Restore_Location, @"RSplit\" + Delimon.Win32.IO.Path.GetFileName(item.OrigName));
                                            item.DCMP_DEST = sTempFile;
                                        }
                                        catch { }
                                    }
                                    // Unite_RSplitFile gets the group id and the target path; its
                                    // true or false result chooses between the two branches below.
                                    Manager.WriteLog("=> ISS => PG => RS => " + logPrint + " => Unite Start => " + lngBBCatID + " : " + item.DCMP_DEST, 3);
                                    // On success, non-SQL items finish at stage 12 here, while SQL
                                    // items wait on Do_While_Delay(5000) and are finished by the
                                    // SQL branch further down.
                                    if (Unite_RSplitFile(lngBBCatID, item.DCMP_DEST))
                                    {
                                        try
                                        {
                                            // A SQL item keeps its stage here because the SQL
                                            // Server branch below checks RS_UNITE_SUCCESS and then
                                            // runs the database restore for this same item.
                                            if (item.Plugin != "SQL Server")
                                                item.Stage = 12;
                                            else
                                                Do_While_Delay(5000);

                                            // Clearing the busy flag and setting RS_UNITE_SUCCESS
                                            // lets the SQL branch below, and later groups, go
                                            // ahead.
                                            Filters.RS_UNITE_IN_PROGRESS = false;
                                            Filters.RS_UNITE_SUCCESS = true;

                                            // delete RS exe file
                                            RestoreList RSItem = cRestoreList.FirstOrDefault(obj => obj.BBCatID == item.BBCatID && obj.RSExeFile != "");
                                            Manager.WriteLog("RS => RSExeFile - " + RSItem.RSExeFile, 3);
                                            // Errors from the lookup, the existence check or the
                                            // delete are swallowed by the empty catch, after the
                                            // success flags above have already been set.
                                            if (Delimon.Win32.IO.File.Exists(RSItem.RSExeFile))
                                            {
                                                // delete
                                                Manager.WriteLog("RS => " + logPrint + " => DELE - " + RSItem.RSExeFile, 3);
                                                Delimon.Win32.IO.File.Delete(RSItem.RSExeFile);
                                            }
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        // Failure clears both flags, so the SQL branch below skips
                                        // chunked SQL items and another group can try to unite.
                                        Filters.RS_UNITE_SUCCESS = false;
                                        Filters.RS_UNITE_IN_PROGRESS = false;

                                        // The reason is stored on the item before Delete_Data is
                                        // called with it.
                                        item.Exception = "Unite Failed.";
                                        Manager.WriteLog("=> RSplit Unite failed - " + logPrint, 0);
                                        // Delete_Data is given the item's current stage rather
                                        // than 12, and the returned task is not awaited.
                                        Task Del = Delete_Data(item, item.Stage);
                                        // RS_UNITE_FAILED stays set on the item; this method never
                                        // clears it.
                                        item.RS_UNITE_FAILED = true;
                                    }
                                }
                                else
                                {
                                    // Another unite is already running, so this item is only
                                    // logged this time.
                                    Manager.WriteLog("=> ISS => PG => RS => RS_UNITE_IN_PROGRESS => " + Filters.RS_UNITE_IN_PROGRESS.ToString(), 3);
                                }
                            }
                            else
                            {
                                // single chunk => no unite, move the file to the destination
                                if (item.BBChunkCount == 1)
                                {
                                    // With BBChunkCount of 1 there is nothing to unite; the one
                                    // restored file is moved to its final place. get_RS_OrigName
                                    // gives the original path for the group, and an empty result
                                    // skips the move.
                                    string sRSOrigName = get_RS_OrigName(lngBBCatID);
                                    if (!string.IsNullOrEmpty(sRSOrigName))
                                    {
                                        string sDestPath = "";
                                        Manager.WriteLog("RS => " + logPrint + " => RSOrigName => " + sRSOrigName, 3);

                                        // The file is moved only when a separate restore location
                                        // is set and Original_Location is off; otherwise it stays
                                        // where it is.
                                        if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
                                        {
                                            // A path under TempPath keeps its part after TempPath.
                                            // Example: TempPath "C:\Temp\" and "C:\Temp\x\a.txt"
                                            // give "D:\R\x\a.txt". Any other path loses its first
                                            // two characters, so "C:\Data\a.txt" gives
                                            // "D:\R\Data\a.txt".
                                            if (sRSOrigName.Contains(Preferences.TempPath))
                                                sDestPath = Filters.Restore_Location + @"\" + sRSOrigName.Replace(Preferences.TempPath, "");
                                            else
                                                sDestPath = Filters.Restore_Location + sRSOrigName.Substring(2);

                                            Manager.WriteLog("RS => " + logPrint + " => DCMP_DEST => " + item.DCMP_DEST, 3);
                                            Manager.WriteLog("RS => " + logPrint + " => sDestPath => " + sDestPath, 3);
                                            // The move happens only if the restored file exists
                                            // and check_Directory_Exist returns true for the
                                            // target folder.
                                            if (Delimon.Win32.IO.File.Exists(item.DCMP_DEST))
                                            {
                                                // File.Move is used with no overwrite argument, so
                                                // an existing file at the target makes it throw, and
                                                // the per-item catch ends this item's pass.
                                                if (check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sDestPath)))
                                                    Delimon.Win32.IO.File.Move(item.DCMP_DEST, sDestPath);
                                            }
                                        }
                                    }
                                }

                                // Non-SQL chunk items finish here: Delete_Data is called with 12
                                // and the progress is refreshed. SQL Server items call
                                // Do_While_Delay(5000) and go on to the SQL branch below.
                                if (item.Plugin != "SQL Server")
                                {
                                    // Stage 12 is set only if the returned task has already
                                    // completed when checked right after the call; otherwise the
                                    // item keeps its current stage.
                                    Task Del = Delete_Data(item, 12);
                                    // Delete_Data is not awaited, so the outcome of this check
                                    // depends on how much of its work ran before it returned.
                                    if (Del.IsCompleted)
                                    {
                                        item.Stage = 12;
                                    }
                                    Update_Progress();
                                }
                                else
                                    Do_While_Delay(5000);
                            }
                        }

                        // The double negative comes down to RTYPE_DISK or RTYPE_SERVER or
                        // RTYPE_WEB. Example: DISK=false, SERVER=true, WEB=false makes !(true &&
                        // false) true. The item is logged and finished, and it still goes through
                        // the plugin branches below.
                        if (!(!Filters.RTYPE_DISK && !Filters.RTYPE_SERVER) || (Filters.RTYPE_WEB))
                        {
                            // Only the file name is logged, not the full path.
                            string logMsg = Delimon.Win32.IO.Path.GetFileName(item.OrigName);

                            Manager.WriteLog("Unable to restore plug-in files in server side  - " + logMsg, 0);
                            // The same pattern as the other finish points: Delete_Data(item, 12)
                            // is started, and stage 12 is applied only if that task is already
                            // complete.
                            Task Del = Delete_Data(item, 12);
                            if (Del.IsCompleted)
                            {
                                item.Stage = 12;
                            }
                        }

                        ////////////////// PLUGIN //////////////////////////////////

                        if (item.Plugin == "SQL Server")
                        {
                            ////////// BBCatID > 0 - part of parallel restore - only one plug-in will be processed at a time - no need to check any condition /////////////////////
                            if (item.BBCatID > 0 && !Filters.RS_UNITE_SUCCESS)
                            {
                                // skip the process
                                continue;
                            }

                            // SQL Server items that belong to a chunk group have already returned
                            // above unless RS_UNITE_SUCCESS is set. Client restore types run the
                            // real database restore; every other type only moves the backup files
                            // aside.
                            if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                            {
                                // dependent file
                                if (item.HasDependentFile && item.bsStage < 6)
                                {
                                    // A dependent file whose bsStage is still below 6 holds the
                                    // database restore back; the item is left unchanged for a
                                    // later pass.
                                    Manager.WriteLog("=> ISS => PG => " + logPrint + " bsStage - " + item.bsStage, 3);
                                    continue;
                                }

                                // Logs the shared SQL busy flag together with the item before the
                                // check below.
                                Manager.WriteLog("=> ISS => PG => SS1 => " + bRestoreSQLDB_InProgess.ToString() + " => " + logPrint, 3);
                                // bRestoreSQLDB_InProgess allows one database restore at a time.
                                // While it is set, SQL items do nothing in this pass and keep
                                // their stage.
                                if (!(bRestoreSQLDB_InProgess))
                                {
                                    bRestoreSQLDB_InProgess = true;

                                    // Stage 9 marks the item as restoring while RestoreSQLDB runs.
                                    item.Stage = 9;
                                    if (bLoadCustom)
                                    {
                                        // With bLoadCustom set, the status text comes from the
                                        // language file under key statusMSG14, with "Restoring
                                        // Database" as the fallback. The same text goes to the
                                        // item's SubStatus and to the form's status.
                                        item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG14", "Restoring Database") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG14", "Restoring Database") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");
                                    }
                                    else
                                    {
                                        item.SubStatus = "Restoring Database(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                                        AddStatus("Restoring Database(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");
                                    }

                                    // Logs the item's stage, which is 9 at this point.
                                    Manager.WriteLog("=> ISS => PG => SS2 => Restoring Database => " + logPrint + " => s:" + item.Stage, 3);
                                    // RestoreSQLDB works from the CatID alone; everything else it
                                    // needs is looked up by that id.
                                    if (RestoreSQLDB(item.CatID))
                                    {
                                        // The busy flag is cleared first, so the next SQL item can
                                        // start even if a later step on this path throws.
                                        bRestoreSQLDB_InProgess = false;
                                        Manager.WriteLog("Database Restored - " + item.OrigName, 0);
                                        item.Stage = 12;
                                        // Stage is set to 12 just before this, so the check on the
                                        // finished task below changes nothing for this path.
                                        Task Del = Delete_Data(item, 12);
                                        if (Del.IsCompleted)
                                        {
                                            item.Stage = 12;
                                        }
                                        // Update_Progress runs whether or not the Delete_Data task
                                        // had completed.
                                        Update_Progress();
                                    }
                                    else
                                    {
                                        // Failure path: the restored backup file, and any
                                        // dependent file, are moved into a "SQL Server" folder so
                                        // they are kept even though the database was not restored.
                                        try
                                        {
                                            Manager.WriteLog("=> ISS => PG => SS3 => " + logPrint, 3);
                                            string newFile = "";
                                            string base_File_Name = Delimon.Win32.IO.Path.GetFileName(item.OrigName);
                                            // Target: AppendBS(Restore_Location) + "SQL Server\" +
                                            // file name when a separate location is set and
                                            // Original_Location is off, else the same under
                                            // TempPath. Example: OrigName "C:\db\Sales.bak" ends
                                            // in "...SQL Server\Sales.bak".
                                            if (Delimon.Win32.IO.File.Exists(item.DCMP_DEST))
                                            {
                                                try
                                                {
                                                    // File is not restored => Move it to destination folder
                                                    if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
                                                        newFile = AppendBS(Filters.Restore_Location) + "SQL Server" + @"\" + base_File_Name;
                                                    else
                                                        newFile = AppendBS(Preferences.TempPath) + "SQL Server" + @"\" + base_File_Name;

                                                    // The result of check_Directory_Exist is not checked
                                                    // here; if the folder is missing, the move throws
                                                    // and the empty catch swallows it.
                                                    check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(newFile));
                                                    Delimon.Win32.IO.File.Move(item.DCMP_DEST, newFile);
                                                    Manager.WriteLog("=> ISS => PG => SS => File Copied - " + newFile, 0);
                                                }
                                                catch { }
                                            }
                                            else
                                                Manager.WriteLog("=> ISS => PG => SS => File not exist - " + item.DCMP_DEST, 0);

                                            // The dependent file goes to the same folder with a
                                            // "B_" prefix on the main file's name, for example
                                            // "...SQL Server\B_Sales.bak", so the two files do not
                                            // clash.
                                            if (item.HasDependentFile)
                                            {
                                                if (Delimon.Win32.IO.File.Exists(item.bsDCMP_DEST))
                                                {
                                                    try
                                                    {
                                                        // File is not restored => Move it to destination folder
                                                        if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
                                                            newFile = AppendBS(Filters.Restore_Location) + "SQL Server" + @"\B_" + base_File_Name;
                                                        else
                                                            newFile = AppendBS(Preferences.TempPath) + "SQL Server" + @"\B_" + base_File_Name;

                                                        check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(newFile));
                                                        Delimon.Win32.IO.File.Move(item.bsDCMP_DEST, newFile);
                                                        Manager.WriteLog("=> ISS => PG => SS => File Copied - " + newFile, 0);
                                                    }
                                                    catch { }
                                                }
                                                else
                                                    Manager.WriteLog("=> ISS => PG => SS => File not exist - " + item.bsDCMP_DEST, 0);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
                                        }

                                        // The busy flag is cleared after the file moves, even when
                                        // they failed, so the next SQL item is not blocked.
                                        bRestoreSQLDB_InProgess = false;

                                        // below code mark the item as failed
                                        Manager.WriteLog("(1) Database Restored failed - (" + item.CatID + ") => " + item.OrigName, 0);
                                        // The failure is also written to RestoreFailedlogPath,
                                        // separate from the general log.
                                        WriteFailedLog("SQL Database Restore failed - (" + item.CatID + ") => " + item.OrigName, RestoreFailedlogPath);
                                        // DB_UPDATE_DONE is reset before Delete_Data is called
                                        // with the item.
                                        item.DB_UPDATE_DONE = false;
                                        // Called with the current stage, which is 9 here, so the
                                        // item is not marked finished.
                                        Task Del = Delete_Data(item, item.Stage);
                                        // PLUGIN_RESTORE_FAILED stays set on the item; this method
                                        // never clears it.
                                        item.PLUGIN_RESTORE_FAILED = true;

                                        Update_Progress();
                                    }
                                }
                            }
                            else
                            {
                                // Non-client restore types never restore the database here. The
                                // backup files are moved into the "SQL Server" folder in the same
                                // way as on the client failure path.
                                try
                                {
                                    Manager.WriteLog("=> ISS => PG => SS4 => " + item.OrigName);
                                    string newFile = "";
                                    string base_File_Name = Delimon.Win32.IO.Path.GetFileName(item.OrigName);
                                    // Same target rules as on the client failure path:
                                    // Restore_Location when set and Original_Location is off,
                                    // otherwise TempPath.
                                    if (Delimon.Win32.IO.File.Exists(item.DCMP_DEST))
                                    {
                                        try
                                        {
                                            // File is not restored => Move it to destination folder
                                            if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
                                                newFile = AppendBS(Filters.Restore_Location) + "SQL Server" + @"\" + base_File_Name;
                                            else
                                                newFile = AppendBS(Preferences.TempPath) + "SQL Server" + @"\" + base_File_Name;

                                            check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(newFile));
                                            Delimon.Win32.IO.File.Move(item.DCMP_DEST, newFile);
                                            Manager.WriteLog("=> ISS => PG => SS => File Copied - " + newFile, 0);
                                        }
                                        catch { }
                                    }
                                    else
                                        Manager.WriteLog("=> ISS => PG => SS => File not exist - " + item.DCMP_DEST, 0);

                                    if (item.HasDependentFile)
                                    {
                                        if (Delimon.Win32.IO.File.Exists(item.bsDCMP_DEST))
                                        {
                                            try
                                            {
                                                // File is not restored => Move it to destination folder
                                                if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
                                                    newFile = AppendBS(Filters.Restore_Location) + "SQL Server" + @"\B_" + base_File_Name;
                                                else
                                                    newFile = AppendBS(Preferences.TempPath) + "SQL Server" + @"\B_" + base_File_Name;

                                                check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(newFile));
                                                Delimon.Win32.IO.File.Move(item.bsDCMP_DEST, newFile);
                                                Manager.WriteLog("=> ISS => PG => SS => File Copied - " + newFile, 0);
                                            }
                                            catch { }
                                        }
                                        else
                                            Manager.WriteLog("=> ISS => PG => SS => File not exist - " + item.bsDCMP_DEST, 0);
                                    }

                                    // The item is finished only when the last target path that was
                                    // computed exists on disk; otherwise it is logged and keeps
                                    // its stage.
                                    if (Delimon.Win32.IO.File.Exists(newFile))
                                    {
                                        // FailedExcpCount goes up by one for each item finished
                                        // through this branch.
                                        FailedExcpCount++;
                                        Task Del = Delete_Data(item, 12);
                                        if (Del.IsCompleted)
                                        {
                                            item.Stage = 12;
                                        }

                                        Update_Progress();
                                    }
                                    else
                                        Manager.WriteLog("=> ISS => PG => SS => File not exist - " + newFile, 0);
                                }
                                catch (Exception ex)
                                {
                                    Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
                                }
                            }
                        }
                        else if (item.Plugin == "PostgreSQL" || item.Plugin == "MySQL")
                        {
                            // PostgreSQL and MySQL share one busy flag,
                            // Counters.MYSQLDB_RESTORE_IN_PROGRESS, so only one of either kind
                            // runs at a time. While it is set, these items are left untouched.
                            if (!(Counters.MYSQLDB_RESTORE_IN_PROGRESS))
                            {
                                // The flag is set before the stage change and the restore call.
                                Counters.MYSQLDB_RESTORE_IN_PROGRESS = true;

                                // Stage 9 marks the item as restoring while Other_SQL_Restore
                                // runs.
                                item.Stage = 9;
                                if (bLoadCustom)
                                {
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG14", "Restoring Database") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");
                                }
                                else
                                {
                                    AddStatus("Restoring Database(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");
                                }
                                // The status text uses the same statusMSG14 key and fallback as
                                // the SQL Server branch.
                                Manager.WriteLog("=> Restoring Database - " + item.OrigName);
                                // for OtherSQL, file name in DL_DB_Restore_Control differs from the actual destination of the file
                                if (Other_SQL_Restore(item.Plugin, item.CatID))
                                {
                                    // On success the item is finished through Delete_Data(item,
                                    // 12); the busy flag is left as it is on this path.
                                    Manager.WriteLog("Database Restored - " + item.OrigName, 0);
                                    // last modified date is not updated here
                                    Task Del = Delete_Data(item, 12);
                                    if (Del.IsCompleted)
                                    {
                                        item.Stage = 12;
                                    }
                                    Update_Progress();
                                }
                                else
                                {
                                    // Failure path: when a restore location is set, the dump file
                                    // is copied into a "MySQL" folder there and then deleted from
                                    // its source. The same folder is used for PostgreSQL too.
                                    Manager.WriteLog("Database restore failed - (" + item.CatID + ") - " + item.OrigName, 0);
                                    string sSource = item.OrigName;
                                    // With no Restore_Location, no copy is made and the file stays
                                    // where it is.
                                    if (!string.IsNullOrEmpty(Filters.Restore_Location))
                                    {
                                        try
                                        {
                                            Manager.WriteLog("ModifiedDate - " + item.ModifiedDate + "_" + item.CatID);
                                            Manager.WriteLog("DCMP_DEST - " + item.DCMP_DEST + " => " + item.CatID);

                                            // If MySQL_DCMP_FileName names a file that exists next
                                            // to OrigName, that file becomes the source. Example:
                                            // OrigName "C:\d\x.sql" and MySQL_DCMP_FileName
                                            // "x_1.sql" give "C:\d\x_1.sql" when it exists.
                                            if (!string.IsNullOrEmpty(item.MySQL_DCMP_FileName))
                                            {
                                                string vvSource = AppendBS(Delimon.Win32.IO.Path.GetDirectoryName(item.OrigName)) + item.MySQL_DCMP_FileName;
                                                if (Delimon.Win32.IO.File.Exists(vvSource))
                                                    sSource = vvSource;
                                            }
                                            Manager.WriteLog("sSource - " + sSource + " => " + item.CatID);

                                            // Copies only when the chosen source exists; otherwise
                                            // it is logged and nothing moves.
                                            if (Delimon.Win32.IO.File.Exists(sSource))
                                            {
                                                string sNewPath = AppendBS(Filters.Restore_Location) + "MySQL";
                                                if (!Delimon.Win32.IO.Directory.Exists(sNewPath))
                                                    Delimon.Win32.IO.Directory.CreateDirectory(sNewPath);

                                                // With Most_Recent_Version the copy keeps the source
                                                // file name; otherwise it is named by
                                                // MySQL_DCMP_FileName.
                                                if (Filters.Most_Recent_Version)
                                                {
                                                    sNewPath = AppendBS(Filters.Restore_Location) + "MySQL" + @"\" + Delimon.Win32.IO.Path.GetFileName(sSource);
                                                    Delimon.Win32.IO.File.Copy(sSource, sNewPath, true);
                                                }
                                                else
                                                {
                                                    // This name uses MySQL_DCMP_FileName even when that
                                                    // field is empty, so the target path is built from
                                                    // the folder alone in that case.
                                                    sNewPath = AppendBS(Filters.Restore_Location) + "MySQL" + @"\" + item.MySQL_DCMP_FileName;
                                                    Delimon.Win32.IO.File.Copy(sSource, sNewPath, true);
                                                }

                                                Manager.WriteLog("Database file copied - (" + item.CatID + ") - " + sNewPath, 0);
                                                // The source is deleted only after File.Copy
                                                // returned with overwrite set to true, so a failed
                                                // copy throws first and the source is kept.
                                                if (Delimon.Win32.IO.File.Exists(sSource))
                                                {
                                                    Manager.WriteLog("Dele - " + sSource, 3);
                                                    Delimon.Win32.IO.File.Delete(sSource);
                                                }
                                            }
                                            else
                                                Manager.WriteLog("File not exist - " + sSource + " => " + item.CatID);
                                        }
                                        catch { }
                                    }
                                    // The busy flag is cleared on the failure path so the next
                                    // PostgreSQL or MySQL item can start.
                                    Counters.MYSQLDB_RESTORE_IN_PROGRESS = false;
                                    // The failed item gets the same treatment as the other
                                    // plugins: DB_UPDATE_DONE false, Delete_Data with the current
                                    // stage, and PLUGIN_RESTORE_FAILED.
                                    item.DB_UPDATE_DONE = false;
                                    // The current stage here is 9, so the item is not marked
                                    // finished.
                                    Task Del = Delete_Data(item, item.Stage);
                                    item.PLUGIN_RESTORE_FAILED = true;
                                }
                            }
                        }

                        ////////////////// PLUGIN  END //////////////////////////////////
                        else if (item.Plugin == "Full Image Backup")
                        {
                            // Only items without a BBCatID are handled; chunked image items get
                            // nothing from this branch.
                            if (item.BBCatID == 0)
                            {
                                // A missing DCMP_DEST file counts as a failed restore (see the
                                // else branch below).
                                if (Delimon.Win32.IO.File.Exists(item.DCMP_DEST))
                                {
                                    Manager.WriteLog("VHD Restore - " + Filters.BMR_VHDRestore.ToString(), 3);
                                    // With BMR_VHDRestore set, the image is not restored here. The
                                    // status line is cleared and the item is finished as it is.
                                    if (Filters.BMR_VHDRestore)
                                    {
                                        // BMR - VHD restore
                                        AddStatus("");

                                        Task Del = Delete_Data(item, 12);
                                        if (Del.IsCompleted)
                                        {
                                            item.Stage = 12;
                                        }
                                        Update_Progress();
                                    }
                                    else
                                    {
                                        // if another thread is processing this, skip
                                        if (!(Filters.FIB_IN_PROGRESS))
                                        {
                                            // FIB_IN_PROGRESS lets one volume restore run at a
                                            // time; other image items do nothing while it is set.
                                            // This method sets it but does not clear it.
                                            Filters.FIB_IN_PROGRESS = true;
                                            item.Stage = 9;
                                            if (bLoadCustom)
                                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG15", "Restoring volume") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");
                                            else
                                                AddStatus("Restoring volume(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");

                                            // FIBRestore works from the CatID. The status text
                                            // uses key statusMSG15 with "Restoring volume" as the
                                            // fallback.
                                            if (FIBRestore(item.CatID))
                                            {
                                                Manager.WriteLog("Volume Restored - " + item.OrigName, 0);
                                                Task Del = Delete_Data(item, 12);
                                                if (Del.IsCompleted)
                                                {
                                                    item.Stage = 12;
                                                }
                                                Update_Progress();
                                                // delete source file
                                                try
                                                {
                                                    // After a successful volume restore the source image
                                                    // file is deleted; a failed delete is ignored.
                                                    Manager.WriteLog("DELE -  " + item.DCMP_DEST);
                                                    Delimon.Win32.IO.File.Delete(item.DCMP_DEST);
                                                }
                                                catch { }
                                            }
                                            else
                                            {
                                                // The failure is recorded in the usual way. The
                                                // image file is kept and FIB_IN_PROGRESS is not
                                                // reset here.
                                                Manager.WriteLog("Volume Restored failed - " + item.OrigName, 0);
                                                item.DB_UPDATE_DONE = false;
                                                Task Del = Delete_Data(item, item.Stage);
                                                item.PLUGIN_RESTORE_FAILED = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The image file is missing, so the item is marked failed
                                    // without trying the restore.
                                    Manager.WriteLog("File not exists - " + item.DCMP_DEST, 0);
                                    item.DB_UPDATE_DONE = false;
                                    Task Del = Delete_Data(item, item.Stage);
                                    item.PLUGIN_RESTORE_FAILED = true;
                                }
                            }
                        }
                        else if (item.Plugin == "Exchange Server")
                        {
                            // EXCHRESTORE_IN_PROGRESS is the shared busy flag for Exchange items;
                            // while it is set they are skipped. It is set here but not cleared in
                            // this method.
                            if (!(Filters.EXCHRESTORE_IN_PROGRESS))
                            {
                                Filters.EXCHRESTORE_IN_PROGRESS = true;
                                item.Stage = 9;
                                if (bLoadCustom)
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG16", "Restoring exchange file") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");
                                else
                                    AddStatus("Restoring exchange file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...");

                                // ExchRestoreCount goes up once for each Exchange restore attempt,
                                // before the result is known.
                                Counters.ExchRestoreCount++;
                                if (!ExchangeRestore(item.CatID))
                                {
                                    Manager.WriteLog("Exchange file Restored - " + item.OrigName, 0);
                                    Task Del = Delete_Data(item, 12);
                                    if (Del.IsCompleted)
                                    {
                                        item.Stage = 12;
                                    }
                                    Update_Progress();
                                }
                                else
                                {
                                    Manager.WriteLog("=> Exchange file Restored failed - " + item.OrigName);
                                    item.DB_UPDATE_DONE = false;
                                    Task Del = Delete_Data(item, item.Stage);
                                    item.PLUGIN_RESTORE_FAILED = true;
                                }
                            }
                        }
                        else
                        {
                            // HyperV
                            if (item.Plugin == "Hyperv" || item.Plugin == "VMBackup")
                            {
                                // bHyperVRestoreStatus decides at the end whether the item is
                                // finished through Delete_Data. It is true straight away for
                                // non-client restore types and for items with no HyperVCatID.
                                bool bHyperVRestoreStatus = false;
                                // Only client restore types try to rebuild the VM; every other
                                // type just finishes the item.
                                if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                                {
                                    // load hyperv catalog
                                    if (item.HyperVCatID > 0)
                                    {
                                        // LoadHyperVCatInfo is called before lstHypeVCat is read
                                        // below.
                                        LoadHyperVCatInfo();

                                        bool bAllFilesReady = false;
                                        string FULL_VMCXPath = "";
                                        string DIFF_VMCXPath = "";
                                        // item.File is passed to RestoreHyperVMachine as the name,
                                        // and every item with the same File is treated as part of
                                        // the same machine.
                                        string OrigHyperVName = item.File;

                                        // A catalog is ready when every item with its HyperVCatID
                                        // is at stage 6 or above. Example: 4 files with 3 ready
                                        // logs (3/4) and waits.
                                        long HyperVFilesCount = cRestoreList.Count(x => x.HyperVCatID == item.HyperVCatID);
                                        long HyperVReadyCount = cRestoreList.Count(x => x.HyperVCatID == item.HyperVCatID && x.Stage >= 6);
                                        Manager.WriteLog("Hyperv: [" + item.HyperVCatID + "] - " + item.File + " - (" + HyperVReadyCount + "/" + HyperVFilesCount + ")");
                                        // If this catalog is not complete, nothing is started and
                                        // the item finishes only if a sibling already set status
                                        // 2.
                                        if (HyperVFilesCount == HyperVReadyCount)
                                        {
                                            // Full Backup Restore
                                            if (lstHypeVCat.Count > 0)
                                            {
                                                // If the catalog entry is missing, bAllFilesReady
                                                // stays false and the restore waits.
                                                HyperVCatalog HypItem = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == item.HyperVCatID);
                                                if (HypItem != null)
                                                {
                                                    // Diff Item
                                                    if (HypItem.IsDifferential)
                                                    {
                                                        // A differential also needs its full backup, the
                                                        // catalog named by FullRefID, to be completely
                                                        // ready.
                                                        long FullFilesCount = cRestoreList.Count(x => x.HyperVCatID == HypItem.FullRefID);
                                                        long FullReadyCount = cRestoreList.Count(x => x.HyperVCatID == HypItem.FullRefID && x.Stage >= 6);
                                                        Manager.WriteLog("Hyperv: (F) : [" + HypItem.FullRefID + "] - " + item.File + " - (" + FullReadyCount + "/" + FullFilesCount + ")", 3);
                                                        // Until the full catalog is ready too,
                                                        // bAllFilesReady stays false.
                                                        if (FullFilesCount == FullReadyCount)
                                                        {
                                                            // Full VMCX
                                                            RestoreList FFItem = cRestoreList.FirstOrDefault(x => x.HyperVCatID == item.HyperVCatID && x.OrigName.Contains(".vmcx"));
                                                            if (FFItem != null)
                                                            {
                                                                // Each VMCX path is cut just after the first place
                                                                // the item's File value appears in it. Example:
                                                                // "C:\VMs\Web01\Virtual Machines\a.vmcx" with File
                                                                // "Web01" gives "C:\VMs\Web01".
                                                                DIFF_VMCXPath = FFItem.OrigName;
                                                                // If File does not appear in OrigName, IndexOf
                                                                // returns -1 and Substring gets a length that can be
                                                                // wrong, which throws into the per-item catch.
                                                                DIFF_VMCXPath = DIFF_VMCXPath.Substring(0, DIFF_VMCXPath.IndexOf(FFItem.File) + FFItem.File.Length);
                                                            }
                                                            FFItem = cRestoreList.FirstOrDefault(x => x.HyperVCatID == HypItem.FullRefID && x.OrigName.Contains(".vmcx"));
                                                            if (FFItem != null)
                                                            {
                                                                FULL_VMCXPath = FFItem.OrigName;
                                                                FULL_VMCXPath = FULL_VMCXPath.Substring(0, FULL_VMCXPath.IndexOf(FFItem.File) + FFItem.File.Length);
                                                            }
                                                            bAllFilesReady = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // For a full catalog, any other catalog that holds
                                                        // an item with the same File is treated as its
                                                        // differential, and it must be ready too.
                                                        RestoreList DiffExist = cRestoreList.FirstOrDefault(x => x.File == item.File && x.HyperVCatID > 0 && x.HyperVCatID != item.HyperVCatID);
                                                        if (DiffExist != null)
                                                        {
                                                            // The differential's readiness is counted in the
                                                            // same way as the catalog's own (stage 6 or above).
                                                            long DiffFilesCount = cRestoreList.Count(x => x.HyperVCatID == DiffExist.HyperVCatID);
                                                            long DiffReadyCount = cRestoreList.Count(x => x.HyperVCatID == DiffExist.HyperVCatID && x.Stage >= 6);
                                                            Manager.WriteLog("Hyperv: (D) : [" + DiffExist.HyperVCatID + "] - " + item.File + " - (" + DiffReadyCount + "/" + DiffFilesCount + ")", 3);
                                                            // In this case the paths swap roles: this catalog's
                                                            // VMCX gives FULL_VMCXPath and the other catalog's
                                                            // gives DIFF_VMCXPath.
                                                            if (DiffFilesCount == DiffReadyCount)
                                                            {
                                                                // Diff VMCX
                                                                RestoreList FFItem = cRestoreList.FirstOrDefault(x => x.HyperVCatID == item.HyperVCatID && x.OrigName.Contains(".vmcx"));
                                                                if (FFItem != null)
                                                                {
                                                                    // Same cut at the first place File appears as in the
                                                                    // differential case above.
                                                                    FULL_VMCXPath = FFItem.OrigName;
                                                                    FULL_VMCXPath = FULL_VMCXPath.Substring(0, FULL_VMCXPath.IndexOf(FFItem.File) + FFItem.File.Length);
                                                                }
                                                                FFItem = cRestoreList.FirstOrDefault(x => x.HyperVCatID == DiffExist.HyperVCatID && x.OrigName.Contains(".vmcx"));
                                                                if (FFItem != null)
                                                                {
                                                                    // The differential's VMCX path is cut the same way.
                                                                    DIFF_VMCXPath = FFItem.OrigName;
                                                                    DIFF_VMCXPath = DIFF_VMCXPath.Substring(0, DIFF_VMCXPath.IndexOf(FFItem.File) + FFItem.File.Length);
                                                                }
                                                                bAllFilesReady = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Full Only
                                                            RestoreList FFItem = cRestoreList.FirstOrDefault(x => x.HyperVCatID == item.HyperVCatID && x.OrigName.Contains(".vmcx"));
                                                            // Full only: FULL_VMCXPath is the whole OrigName
                                                            // without the cut, and DIFF stays empty.
                                                            // bAllFilesReady becomes true even when no .vmcx
                                                            // item is found.
                                                            if (FFItem != null)
                                                            {
                                                                // Unlike the other cases, no Substring cut is
                                                                // applied here.
                                                                FULL_VMCXPath = FFItem.OrigName;
                                                                DIFF_VMCXPath = "";
                                                            }
                                                            bAllFilesReady = true;
                                                        }
                                                    }
                                                }
                                            }

                                            // HyperVExportStatus 1 means a sibling item with the
                                            // same File has already started the restore, so this
                                            // item stops here for this pass.
                                            if (item.HyperVExportStatus == 1)
                                                continue;

                                            // If the files are not all ready, nothing is started,
                                            // and the status 2 check below still decides whether
                                            // the item finishes.
                                            Manager.WriteLog("Hyper: bAllFilesReady => " + bAllFilesReady.ToString(), 0);
                                            if (bAllFilesReady)
                                            {
                                                Manager.WriteLog("Hyper: HyperVExportStatus => " + item.HyperVExportStatus, 0);
                                                // Only status 0 starts a restore. Status 2 or 3
                                                // means it already ran, and neither restarts it.
                                                if (item.HyperVExportStatus == 0)
                                                {
                                                    // Every item with the same File is set to 1 before
                                                    // the restore, so siblings reached later hit the
                                                    // continue above.
                                                    Parallel.ForEach(cRestoreList.Where(x => x.File == item.File), l => l.HyperVExportStatus = 1);
                                                    Manager.WriteLog("Hyper: HYPERV_RESTORE_IN_PROGRESS => " + HYPERV_RESTORE_IN_PROGRESS.ToString(), 0);
                                                    Manager.WriteLog("Hyper: sFULL_VMCXPath => " + FULL_VMCXPath, 0);
                                                    Manager.WriteLog("Hyper: sDIFF_VMCXPath => " + DIFF_VMCXPath, 0);

                                                    // HYPERV_RESTORE_IN_PROGRESS is set here, and this
                                                    // method never clears it.
                                                    HYPERV_RESTORE_IN_PROGRESS = true;
                                                    // RestoreHyperVMachine gets the item, the name from
                                                    // item.File and the two VMCX paths; an empty DIFF
                                                    // path means a full-only restore.
                                                    if (RestoreHyperVMachine(item, OrigHyperVName, FULL_VMCXPath, DIFF_VMCXPath))
                                                    {
                                                        Manager.WriteLog("Hyper: RESTORED => " + item.File, 0);
                                                        // Update base & Diff files
                                                        Parallel.ForEach(cRestoreList.Where(x => x.File == item.File), l => l.HyperVExportStatus = 2);
                                                        // On success all sibling items get status 2 and
                                                        // stage 12 directly, without Delete_Data; this item
                                                        // is then finished through Delete_Data below.
                                                        Parallel.ForEach(cRestoreList.Where(x => x.File == item.File), l => l.Stage = 12);

                                                        bHyperVRestoreStatus = true;
                                                    }
                                                    else
                                                    {
                                                        // On failure all siblings get status 3 and
                                                        // PLUGIN_RESTORE_FAILED, and bHyperVRestoreStatus
                                                        // stays false, so this item is not finished.
                                                        Parallel.ForEach(cRestoreList.Where(x => x.File == item.File), l => l.HyperVExportStatus = 3);
                                                        Parallel.ForEach(cRestoreList.Where(x => x.File == item.File), l => l.PLUGIN_RESTORE_FAILED = true);
                                                        Manager.WriteLog("Hyperv: Restore failed => " + item.File, 0);
                                                    }
                                                }
                                            }
                                        }
                                        // A sibling that already restored the machine set status 2
                                        // on this item too, so it is finished even though it did
                                        // not run the restore itself.
                                        if (item.HyperVExportStatus == 2)
                                            bHyperVRestoreStatus = true;
                                    }
                                    else
                                        bHyperVRestoreStatus = true;
                                }
                                else
                                    bHyperVRestoreStatus = true;
                                // Every finishing path for Hyper-V items ends here with
                                // Delete_Data(item, 12) and a progress refresh.
                                if (bHyperVRestoreStatus)
                                {
                                    Task Del = Delete_Data(item, 12);
                                    if (Del.IsCompleted)
                                    {
                                        item.Stage = 12;
                                    }
                                    Update_Progress();
                                }
                            }
                            else if (item.Plugin.Trim().ToLower() == "exchange server-database level")
                            {
                                // The plugin name is compared after trimming and lowercasing, so
                                // differences in case or spacing still match.
                                Manager.WriteLog("Exchange DB => " + item.DCMP_DEST);

                                // With no DCMP_DEST file, the item is only logged and keeps its
                                // stage.
                                if (Delimon.Win32.IO.File.Exists(item.DCMP_DEST))
                                {
                                    string sFile = Delimon.Win32.IO.Path.GetFileName(item.DCMP_DEST);
                                    // By default the file is renamed in place from .rbexvss to
                                    // .zip. Example: "C:\T\mail.rbexvss" becomes "C:\T\mail.zip".
                                    string sZipName = item.DCMP_DEST.Replace(".rbexvss", ".zip");

                                    // With a restore location set, the zip goes into its "Exchange
                                    // Database" folder, which is created if it is missing.
                                    if (!string.IsNullOrEmpty(Filters.Restore_Location))
                                    {
                                        sZipName = AppendBS(Filters.Restore_Location) + "Exchange Database";
                                        if (!Delimon.Win32.IO.Directory.Exists(sZipName))
                                            Delimon.Win32.IO.Directory.CreateDirectory(sZipName);

                                        if (Delimon.Win32.IO.Directory.Exists(sZipName))
                                        {
                                            // The name keeps the source file name with .rbexvss
                                            // swapped for .zip, for example "...Exchange
                                            // Database\mail.zip".
                                            sZipName = AppendBS(Filters.Restore_Location) + "Exchange Database" + @"\" + sFile.Replace(".rbexvss", ".zip");
                                        }
                                    }

                                    Manager.WriteLog("ZipName => " + sZipName);
                                    // File.Move is called with no overwrite option, so an existing
                                    // zip of that name throws into the per-item catch and the item
                                    // is not finished.
                                    Delimon.Win32.IO.File.Move(item.DCMP_DEST, sZipName);

                                    // Only after a successful move is the item finished through
                                    // Delete_Data(item, 12).
                                    Task Del = Delete_Data(item, 12);
                                    if (Del.IsCompleted)
                                    {
                                        item.Stage = 12;
                                    }
                                    Update_Progress();
                                }
                                else
                                    Manager.WriteLog("File not exist => " + item.DCMP_DEST);
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        // The exception is logged and the loop carries on with the next item. The
                        // item keeps whatever stage and flags it had when the exception was
                        // thrown.
                        Manager.WriteLog("Excp(Parallel_Plugin_Restore) - " + Ex.Message.ToString());
                    }
                }
            }
            catch (Exception Ex)
            {
                // Catches anything thrown outside the per-item try, such as an exception from
                // reading the Items list.
                Manager.WriteLog("Excp(Parallel_Plugin_Restore) - " + Ex.Message.ToString());
            }
            Manager.WriteLog("Parallel_Plugin_Restore() => END ");
            // The completion flag is set after both catches, so it is set whenever the method
            // returns, however many items failed or were skipped.
            Parallel_Plugin_Restore_Completed = true;
        }
    }
}
