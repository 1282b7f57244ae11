/*
 * Writes the restore failure report and runs two checks that feed the parallel restore loop.
 * Log_Failed_Info sorts the shared cRestoreList into download, decrypt, decompress, other-failure
 * and in-progress sections and appends them through WriteFailedLog to RestoreFailedlogPath, then
 * opens that file in Notepad if the restore finished with errors. Check_Item_Exist sets the
 * Counters flags that say whether any item still waits for decryption or decompression.
 * Parallel_BB_ApplyPatch runs the patch step for one item, and Parallel_Update hands batches of up
 * to 100 items to UI update and plugin restore, using two completion flags so a batch doesn't
 * start while the last one is still running.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Data.Common;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.NetworkInformation;

namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        //------------------------------
        // Check for items
        //------------------------------
        private void Check_Item_Exist()
        {
            // Each flag becomes true if any of its three tests matches, so the main file, a Patch
            // 2 item's second file (the bs fields) or a dependent file can each keep it set.
            // Example: Patch 2, Stage 6, bsStage 4, bsDECOMPESS_FAILED false fails the first test
            // but passes the second, so DECOMPRESS_ITEM_EXIST is true.
            try
            {
                if(cRestoreList.Count(item => item.Stage == 4 && !item.DECOMPESS_FAILED) > 0)
                    Counters.DECOMPRESS_ITEM_EXIST = true;
                else if(cRestoreList.Count(item => item.Patch == 2 && item.Stage > 4 && item.bsStage == 4 && !item.bsDECOMPESS_FAILED) > 0)
                    Counters.DECOMPRESS_ITEM_EXIST = true;
                else if(cRestoreList.Count(item => item.HasDependentFile && item.Stage >= 6 && item.bsStage == 4 && !item.bsDECOMPESS_FAILED) > 0)
                    Counters.DECOMPRESS_ITEM_EXIST = true;
                else
                    Counters.DECOMPRESS_ITEM_EXIST = false;

                // For dependent files the decrypt test needs only Stage past 2, while the
                // decompress test above needs Stage 6 or more.
                if(cRestoreList.Count(item => item.Stage == 2 && !item.DECRYPT_FAILED) > 0)
                    Counters.DECRYPT_ITEM_EXIST = true;
                else if(cRestoreList.Count(item => item.Patch == 2 && item.Stage > 2 && item.bsStage == 2 && !item.bsDECRYPT_FAILED) > 0)
                    Counters.DECRYPT_ITEM_EXIST = true;
                else if(cRestoreList.Count(item => item.HasDependentFile && item.Stage > 2 && item.bsStage == 2 && !item.bsDECRYPT_FAILED) > 0)
                    Counters.DECRYPT_ITEM_EXIST = true;
                else
                    Counters.DECRYPT_ITEM_EXIST = false;
            }
            catch(Exception excp)
            {
                // Only the message is logged and both flags keep whatever they held before the
                // exception.
                Manager.WriteLog("Excp(Check_Item_Exist) - " + excp.Message.ToString());
            }
        }

        //------------------------------
        // Show failed logs
        //------------------------------
        private void Log_Failed_Info()
        {
            // Sections are written in a fixed order: download, decrypt, decompress, others, in
            // progress. An item with several failure flags is listed in every matching section.
            try
            {
                // The error count is logged before Reset_Counters(0) runs.
                Manager.WriteLog("Calling Log_Failed_Info() - " + Counters.Restore_Error_Count);
                string sLogPath = RestoreFailedlogPath;
                Reset_Counters(0);
                Log_Counters_Info();

                // The inner try keeps a failure while listing items from stopping the Notepad step
                // below.
                try
                {
                    Int64 cntFailed = 0;
                    // An item counts as a download failure if either its main file or its second
                    // (bs) file failed.
                    List<RestoreList> DLFailed = cRestoreList.FindAll(item => item.DOWNLOAD_FAILED || item.bsDOWNLOAD_FAILED).ToList();
                    if(DLFailed != null)
                    {
                        if(DLFailed.Count > 0)
                        {
                            // The header shows how many items follow, and each item takes one line
                            // plus a Reason line when it holds an exception text.
                            WriteFailedLog("-----------DOWNLOAD FAILED(" + DLFailed.Count + ")---------------", sLogPath);
                            foreach(RestoreList item in DLFailed)
                            {
                                // The flag is "F" by default and "B" when Patch is 1.
                                string sFlag = "F";
                                if(item.Patch == 1)
                                    sFlag = "B";
                                else if(item.Patch == 1)
                                    sFlag = "P";

                                // The stage goes in front of the flag, so a Patch 1 item at Stage
                                // 3 starts its line with "[S:3] => B".
                                sFlag = "[S:" + item.Stage + "] => " + sFlag;

                                // Line format is stage and flag, then CatID, then OrigSize passed
                                // through SizeSuffix, then OrigName, joined by " => ".
                                WriteFailedLog(sFlag + " => (" + item.CatID + ") => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if(!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                    }
                    DLFailed = null;

                    // Same layout as the download section, selecting items whose main or second
                    // file failed decryption.
                    List<RestoreList> DecrptFailed = cRestoreList.FindAll(item => item.DECRYPT_FAILED || item.bsDECRYPT_FAILED).ToList();
                    if(DecrptFailed != null)
                    {
                        if(DecrptFailed.Count > 0)
                        {
                            WriteFailedLog("-----------DECRYPT FAILED(" + DecrptFailed.Count + ")-------------", sLogPath);
                            foreach(RestoreList item in DecrptFailed)
                            {
                                string sFlag = "F";
                                if(item.Patch == 1)
                                    sFlag = "B";
                                else if(item.Patch == 1)
                                    sFlag = "P";

                                sFlag = "[S:" + item.Stage + "] => " + sFlag;

                                WriteFailedLog(sFlag + " => (" + item.CatID + ") => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if(!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                    }
                    DecrptFailed = null;

                    // DECOMPESSED_FILE_NOT_EXIST also puts an item here, alongside the two
                    // decompress failure flags.
                    List<RestoreList> DcmpsFailed = cRestoreList.FindAll(item => item.DECOMPESS_FAILED || item.bsDECOMPESS_FAILED || item.DECOMPESSED_FILE_NOT_EXIST).ToList();
                    if(DcmpsFailed != null)
                    {
                        if(DcmpsFailed.Count > 0)
                        {
                            WriteFailedLog("-----------DECOMPRESS FAILED(" + DcmpsFailed.Count + ")---------------", sLogPath);
                            foreach(RestoreList item in DcmpsFailed)
                            {
                                string sFlag = "F";
                                if(item.Patch == 1)
                                    sFlag = "B";
                                else if(item.Patch == 1)
                                    sFlag = "P";

                                sFlag = "[S:" + item.Stage + "] => " + sFlag;

                                WriteFailedLog(sFlag + " => (" + item.CatID + ") => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if(!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                    }
                    DcmpsFailed = null;

                    // Patch apply, plugin, long path and unite failures share one section.
                    List<RestoreList> otherFailed = cRestoreList.FindAll(item => item.BB_APPLYPATCH_FAILED || item.PLUGIN_RESTORE_FAILED || item.LONGPATH_RESTORE_FAILED || item.RS_UNITE_FAILED
                        ).ToList();
                    if(otherFailed != null)
                    {
                        if(otherFailed.Count > 0)
                        {
                            WriteFailedLog("-----------OTHERS FAILED(" + otherFailed.Count + ")--------------", sLogPath);
                            foreach(RestoreList item in otherFailed)
                            {
                                string sFlag = "F";
                                if(item.Patch == 1)
                                    sFlag = "B";
                                else if(item.Patch == 1)
                                    sFlag = "P";

                                sFlag = "[S:" + item.Stage + "] => " + sFlag;

                                WriteFailedLog(sFlag + " => (" + item.CatID + ") => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if(!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                    }
                    otherFailed = null;

                    // In progress means Stage below 12 with none of the eight listed failure
                    // flags. DECOMPESSED_FILE_NOT_EXIST, LONGPATH_RESTORE_FAILED and
                    // RS_UNITE_FAILED are not tested, so an item below Stage 12 with only those
                    // set appears both in its failure section and here.
                    List<RestoreList> inProgress = cRestoreList.FindAll(item => item.Stage < 12 &&
                            (!item.DOWNLOAD_FAILED && !item.bsDOWNLOAD_FAILED &&
                            !item.DECRYPT_FAILED && !item.bsDECRYPT_FAILED &&
                            !item.DECOMPESS_FAILED && !item.bsDECOMPESS_FAILED &&
                            !item.BB_APPLYPATCH_FAILED && !item.PLUGIN_RESTORE_FAILED)
                        ).ToList();
                    if(inProgress != null)
                    {
                        if(inProgress.Count > 0)
                        {
                            // This section writes through Manager.WriteFailedLog, not the
                            // WriteFailedLog defined below.
                            Manager.WriteFailedLog("-----------IN PROGRESS(" + inProgress.Count + ")---------------", sLogPath);
                            foreach(RestoreList item in inProgress)
                            {
                                // When Patch is not 1 and BBCatID is positive the flag becomes
                                // "RS".
                                string sFlag = "F";
                                if(item.Patch == 1)
                                    sFlag = "B";
                                else if(item.Patch == 1)
                                    sFlag = "P";
                                else if(item.BBCatID > 0)
                                    sFlag = "RS";

                                sFlag = "[S:" + item.Stage + "] => " + sFlag;

                                // Items with a second file get two lines, one for CatID and
                                // OrigSize and one for bsCatID and bsOrigSize, both naming the
                                // same OrigName.
                                if(item.bsCatID > 0)
                                {
                                    Manager.WriteFailedLog(sFlag + " => (" + item.CatID + ") => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                    // The bs stage is put in front of the text that already holds
                                    // the main stage, so Stage 7 with bsStage 4 gives "[S:4] =>
                                    // [S:7] => F".
                                    sFlag = "[S:" + item.bsStage + "] => " + sFlag;

                                    Manager.WriteFailedLog(sFlag + " => B(" + item.bsCatID + ") => (" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ") => " + item.OrigName, sLogPath);
                                }
                                else
                                    Manager.WriteFailedLog(sFlag + " => (" + item.CatID + ") => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if(!String.IsNullOrEmpty(item.Exception))
                                    Manager.WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }
                        }
                        // This closing line sits outside the count check, so it is written even
                        // when no item is in progress and the section has no header.
                        Manager.WriteFailedLog("---------------------------------------------", sLogPath);
                    }
                    inProgress = null;
                }
                catch(Exception excp)
                {
                    Manager.WriteLog("Excp(Log_Failed_Info) - " + excp.Message.ToString());
                }

                // Runs even when the listing above threw, since that try has its own catch.
                try
                {
                    // Either the failed exception count or the restore error count being positive
                    // is enough, but Notepad opens only once bRestoreCompleed is set.
                    if(FailedExcpCount > 0 || Counters.Restore_Error_Count > 0)
                    {
                        if(bRestoreCompleed)
                        {
                            // Notepad gets the report path as its argument.
                            Process.Start("notepad.exe", sLogPath);
                            // The status text is looked up in langfile under statusMSG12 only when
                            // bLoadCustom is set, and the English text is added directly
                            // otherwise.
                            if(bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG12", "Restore Completed with errors."));
                            else
                                AddStatus("Restore Completed with errors.");
                        }
                    }
                }
                catch(Exception excp)
                {
                    Manager.WriteLog("Excp(Log_Failed_Info) - " + excp.Message.ToString());
                }
            }
            catch(Exception excp)
            {
                Manager.WriteLog("Excp(Log_Failed_Info) - " + excp.Message.ToString());
            }
        }

        /// <summary>
        /// Each call opens the file in append mode, creating it if needed, writes one line and
        /// closes it, so lines from several calls add up in order. Any exception is swallowed, so a
        /// write that fails drops that line with no trace.
        /// </summary>
        public void WriteFailedLog(string strMessage, string sLogPath)
        {
            try
            {
                // DateTime.Now.ToString() uses the current culture, so the timestamp format
                // follows the machine settings.
                strMessage = " " + DateTime.Now.ToString() + " " + strMessage;

                //Pass the filepath and filename to the StreamWriter Constructor
                StreamWriter sMailWriter = new StreamWriter(sLogPath, true);
                //Write a line of text
                sMailWriter.WriteLine(strMessage);
                //Flush the buffer
                sMailWriter.Flush();
                //Close the file
                sMailWriter.Close();
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Runs the patch step for one item whose main and second files are both decompressed, then
        /// removes the second file's decompress source.
        /// </summary>
        private void Parallel_BB_ApplyPatch(RestoreList BB_item)
        {
            try
            {
                string sLog = "(" + BB_item.CatID + ")(B)(" + BB_item.bsCatID + ") => ";
                Manager.WriteLog("CALLING Parallel_BB_ApplyPatch() - " + sLog + Filters.APPLYPATCH_IN_PROGRESS.ToString());

                // If either file failed decompression, nothing is done and the stage stays as it
                // was.
                if(!BB_item.DECOMPESS_FAILED && !BB_item.bsDECOMPESS_FAILED)
                {
                    Manager.WriteLog("=> ISB(AP) => [" + BB_item.bsStage + "] => " + sLog + BB_item.OrigName);
                    Manager.WriteLog("ApplyPatch(Parellel) => " + sLog + BB_item.OrigName,3);

                    // Stage is set to 7 before Apply_Patch_Routine runs with the item's CatID.
                    BB_item.Stage = 7;
                    Apply_Patch_Routine(BB_item.CatID);

                    // The source is deleted only after Apply_Patch_Routine returns; if it throws,
                    // the outer catch skips the delete. A failed delete is ignored and the file is
                    // left behind.
                    if(!String.IsNullOrEmpty(BB_item.bsDCMP_SOURCE) && Delimon.Win32.IO.File.Exists(BB_item.bsDCMP_SOURCE))
                    {
                        try
                        {
                            Manager.WriteLog("DELETING : " + BB_item.bsDCMP_SOURCE);
                            Delimon.Win32.IO.File.Delete(BB_item.bsDCMP_SOURCE);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch(Exception excp)
            {
                Manager.WriteLog("Excp(Parallel_BB_ApplyPatch) - " + excp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Starts at most one UI update batch and one plugin restore batch per call, each only
        /// while its completion flag is true.
        /// </summary>
        private void Parallel_Update()
        {
            try
            {
                // Takes items at Stages 6 through 11 with no Plugin value, capped at the first 100
                // in list order.
                List<RestoreList> temp_Items = cRestoreList.FindAll(item => item.Stage > 5 && item.Stage < 12 && String.IsNullOrEmpty(item.Plugin)).Take(100).ToList();

                Manager.WriteLog("MC-UI => Parallel_UpdateUI_Completed: " + Parallel_UpdateUI_Completed.ToString() + " => " + temp_Items.Count);
                // The UI batch runs on this thread. Its flag goes back to true only when
                // Parallel_Update_Items_Normal returns normally, so an exception there leaves it
                // false and later calls skip the UI batch.
                if(temp_Items != null && Parallel_UpdateUI_Completed)
                {
                    if(temp_Items.Count > 0)
                    {
                        Manager.WriteLog("MC-UI => " + temp_Items.Count);

                        Parallel_UpdateUI_Completed = false;

                        Parallel_Update_Items_Normal(temp_Items);

                        Parallel_UpdateUI_Completed = true;
                    }
                }

                //Plugin Restore
                List<RestoreList> Plugin_Items = cRestoreList.FindAll(item => item.Stage == 8 && item.Stage < 12 && item.BBCatID > 0 && !String.IsNullOrEmpty(item.Plugin) && !item.PLUGIN_RESTORE_FAILED).Take(100).ToList();
                if (Plugin_Items.Count == 0)
                    Plugin_Items = cRestoreList.FindAll(item => item.Stage > 5 && item.Stage < 12 && item.BBCatID == 0 && !String.IsNullOrEmpty(item.Plugin) && !item.PLUGIN_RESTORE_FAILED).Take(100).ToList();

                Manager.WriteLog("MC-UI-PG => Parallel_Plugin_Restore_Completed - " + Parallel_Plugin_Restore_Completed.ToString());
                // The flag is checked before the count, so a call that finds no plugin items
                // leaves the flag unchanged.
                if(Plugin_Items != null && Parallel_Plugin_Restore_Completed)
                {
                    Manager.WriteLog("MC-UI-PG => " + Plugin_Items.Count);
                    if(Plugin_Items.Count > 0)
                    {
                        // This method never sets Parallel_Plugin_Restore_Completed back to true,
                        // so no later plugin batch starts here until something else sets it.
                        Parallel_Plugin_Restore_Completed = false;

                        // Normally the batch runs on a new thread stored in thMain with a stack of
                        // Filters.MAX_STACK_SIZE bytes. With RUN_Via_SourceCode set it runs inline
                        // and blocks this call until it returns.
                        if(!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => Parallel_Plugin_Restore(Plugin_Items), Filters.MAX_STACK_SIZE);
                            thMain.Start();
                        }
                        else
                            Parallel_Plugin_Restore(Plugin_Items);
                    }
                }
            }
            catch(Exception excp)
            {
                // The exception is logged with level 0, and a batch that has not started yet
                // simply waits for the next call.
                Manager.WriteLog("Excp(Parallel_Update) - " + excp.Message.ToString(), 0);
            }
        }
    }
}
