/*
 * These methods carry out the restore form's patch-apply step and write its results back to the
 * catalog database. Apply_Patch_Routine takes a restore-list entry at Stage 7 and builds its base
 * and patch file paths under the patch reference folder. It picks the destination and passes
 * everything to ApplyPatch, which either runs an external patch executable through ApplyPatchNew
 * or calls the Pwa library and polls its status. On success the entry moves to Stage 8 and the
 * base and patch files are deleted. Reset_Marked_Files_New, Update_SetNames_Status and
 * set_Data_TempDB write to the database; set_Data and get_Data open a new Access (OleDb) or SQL
 * Server connection per call, as DBConn.DB_Type selects. Unqualified File, Directory and Path
 * calls resolve to Delimon.Win32.IO, while FileInfo and FileStream are named from System.IO
 * explicitly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Linq;
using Delimon.Win32.IO;
using Microsoft.Win32;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Chooses the folder a restored item is written to. A type-1 base restore, or a
        /// strDepFolder of "Full", keeps strDest. Patch type 2, or any dependency folder that is
        /// not empty, null or "Full", goes to the patch reference Restore folder. Otherwise the
        /// plugin name selects a folder under TempPath, and the Exchange cases append cExchFile.
        /// Example: lngPatchType 2, bBaseRestore false and strDepFolder "" give PatchRefPath +
        /// "Restore\". An unknown plugin shorter than 14 characters keeps strDest.
        /// </summary>
        private string DestFileName(long lngPatchType, string sPlugin, string cExchFile, string strDest, bool bBaseRestore, string strDepFolder)
        {
            string strDestPath = strDest;
            // The "Full" test comes first, so the next branch's test for a non-empty dependency
            // folder never sees "Full".
            if ((lngPatchType == 1 && bBaseRestore) || (strDepFolder == "Full"))
            { }
            else if ((lngPatchType == 2) || ((strDepFolder != "Full") && (strDepFolder != "") && (strDepFolder != null)))
                strDestPath = Preferences.PatchRefPath + "Restore\\";
            else if (sPlugin == "System State")
                strDestPath = Preferences.TempPath + "System State\\SysState\\";
            else if (sPlugin == "Active Directory")
                strDestPath = Preferences.TempPath + "Active Directory\\ActDir\\";
            else if (sPlugin == "Active Directory(VSS)")
                strDestPath = Preferences.TempPath + "Active Directory(VSS)\\";
            else if (sPlugin == "Exchange Server(VSS)")
                strDestPath = Preferences.TempPath + "Exchange Server(VSS)\\";
            else if (sPlugin == "Exchange Server-Database Level")
                strDestPath = Preferences.TempPath + "Exchange Server(VSS)\\";
            else if (sPlugin == "SQL Server")
                strDestPath = Preferences.TempPath + "SQL Server\\";
            else if (sPlugin == "SharePoint")
                strDestPath = Preferences.TempPath + "SharePoint\\";
            else if (sPlugin == "Exchange Server")
                strDestPath = Preferences.TempPath + "Exchange Server\\" + cExchFile;
            else if (sPlugin.Length >= 14)
            {
                // Substring(1, 15) reads the characters at positions 1 through 15. It matches only
                // when exactly one character comes before "Exchange Server".
                if (sPlugin.Substring(1, 15) == "Exchange Server")
                    strDestPath = Preferences.TempPath + "Exchange Server\\" + cExchFile;

            }
            else if ((lngPatchType == 1 && bBaseRestore) || (strDepFolder == ""))
            {  }

            try
            {
                // Split(':').Length - 1 is the number of colons in the path. Two or more mean that
                // two drive-rooted paths were joined. Example: "C:\Temp\Exchange Server\D:\x"
                // splits into 3 parts, so it has 2 colons and falls back to strDest.
                if (strDestPath.Split(':').Length - 1 > 1)
                    strDestPath = strDest;
            }
            catch { }
            return strDestPath;
        }
        /// <summary>
        /// Returns true at the first character whose code is above 125. So '}' (125) passes, while
        /// '~' (126) and any non-ASCII character count as Unicode. An empty string gives false. A
        /// null string throws inside the try and also gives false.
        /// </summary>
        private bool HasUnicodeChar(string strKey)
        {
            bool bUnicodePresent = false;
            try
            {
                int num = 0;
                char c;
                char[] cArr = strKey.ToCharArray();
                for (int i = 0; i < cArr.Length; i++)
                {
                    c = cArr[i];
                    num = (int)c;
                    if (num > 125)
                    {
                        return true;
                    }

                }
            }
            catch (Exception) { }
            return bUnicodePresent;
        }
        /// <summary>
        /// Returns only the free file name with its extension, not the folder. Example: if
        /// "C:\d\a.txt" exists and "C:\d\a_1.txt" does not, the result is "a_1.txt". Each round
        /// re-tests the full path, so the loop runs until File.Exists is false.
        /// </summary>
        private string CheckFileNameExists(string fName)
        {
            string strFileName = Path.GetFileNameWithoutExtension(fName);
            string strExtension = Path.GetExtension(fName);
            // The path part is what comes before the file name.
            string strFilePath = fName.Substring(0, fName.Length - (strFileName + strExtension).Length);
            string strTemp = "";
            int i = 0;
            // The loop stops on the first free name. A name like "a_b" whose last part after "_"
            // is not a number gets a counter added, as a name without "_" does.
            while (true)
            {
                if (!File.Exists(strFilePath + strFileName + strExtension))
                    break;
                else
                {
                    if (strFileName.Contains("_"))
                    {
                        char[] MyChar = { '_' };
                        string[] NewArray = strFileName.Split(MyChar);
                        if (NewArray.Length > 0)
                        {
                            // A numeric last part is incremented in place. Example: "report_7"
                            // becomes "report_8", then "report_9", until a free name is found.
                            if (chkForNumericValue(NewArray[NewArray.Length - 1].ToString()))
                            {
                                strTemp = NewArray[NewArray.Length - 1].ToString();
                                i = Convert.ToInt32(strTemp) + 1;
                                strFileName = strFileName.Substring(0, strFileName.LastIndexOf("_") + 1) + i.ToString();
                            }
                            else
                            {
                                // The counter i carries across rounds. "a_b" becomes "a_b_1", and
                                // on the next round its last part "1" is numeric, so it is
                                // incremented to "a_b_2".
                                i = i + 1;
                                strFileName = strFileName + "_" + i.ToString();
                            }
                        }
                        else break;
                    }
                    else
                    {
                        i = i + 1;
                        strFileName = strFileName + "_" + i.ToString();
                    }
                }
            }
            strFileName = strFileName + strExtension;
            return strFileName;
        }
        /// <summary>
        /// Reports whether Convert.ToInt32 accepts the string. An empty string or non-digits throw
        /// FormatException and give false. Values outside the int range throw OverflowException and
        /// also give false. A null string converts to 0, so it counts as numeric.
        /// </summary>
        private bool chkForNumericValue(string num_Str)
        {
            try
            {
                Convert.ToInt32(num_Str);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the text after the last backslash. Example: for "C:\x\y.txt" the backslashes sit
        /// at 2 and 4, so result becomes 5 and "y.txt" is returned. Because the search starts at
        /// index 1, a backslash at index 0 is never found, so "\a" comes back unchanged. A trailing
        /// backslash yields "". A null input throws inside the try and returns "".
        /// </summary>
        private static string FileNameOnly(string sIn)
        {
            int start = 0;
            int i;
            int result = 0;
            string sOut = "";

            // First set i to 1 because indexOf takes a starting index.
            i = 1;

            try
            {
                if (sIn.Length > 0)
                {
                    // Keep looping while we find the next backslash.
                    while (i > 0)
                    {
                        // Get the next backslash using the current position as the start.
                        i = sIn.IndexOf("\\", i);

                        // Only set result when the character is found.
                        if (i > 0)
                        {
                            // Skip one because we want the next character.
                            i++;
                            // result keeps the position just past the latest backslash found; when
                            // IndexOf returns -1 the loop ends with that value.
                            result = i;
                        }
                    }
                }
                if (result > 0)
                    sOut = sIn.Substring(result, (sIn.Length - result));
                else
                    sOut = sIn;
            }
            catch (Exception) { }

            return sOut;
        }
        /// <summary>
        /// Walks the tree depth first. Child directories are deleted through the recursive call
        /// before the single-argument Directory.Delete removes the parent. Any exception at any
        /// depth is swallowed, so the caller gets no signal of a partial delete.
        /// </summary>
        private void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (string file in Directory.GetFiles(path))
                    {
                    }
                    //Delete all child Directories
                    foreach (string directory in Directory.GetDirectories(path))
                    {
                        DeleteDirectory(directory);
                    }
                    //Delete a Directory
                    Manager.WriteLog("DELETING : " + path);
                    Directory.Delete(path);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// BeginInvoke queues the label changes on the form's UI thread and returns without
        /// waiting, so this can be called from a worker thread. A null or whitespace-only name
        /// hides both labels and clears the text. Names over 100 characters are cut. Example: a
        /// 150-character path shows its first 100 characters plus " ...". If the form handle does
        /// not exist, BeginInvoke throws and the catch ignores it.
        /// </summary>
        private void show_Filename_InProgress(string sFileInProgress)
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    lblWorkInProgress.Visible = true;
                    lblProgress.Visible = true;
                    if (sFileInProgress == null)
                    {
                        lblWorkInProgress.Visible = false;
                        lblProgress.Visible = false;
                        lblProgress.Text = "";
                    }
                    else if (string.IsNullOrEmpty(sFileInProgress.Trim()))
                    {
                        lblWorkInProgress.Visible = false;
                        lblProgress.Visible = false;
                        lblProgress.Text = "";
                    }
                    else if (sFileInProgress.Length > 100)
                    {
                        lblProgress.Text = sFileInProgress.Substring(0, 100) + " ...";
                    }
                    else
                        lblProgress.Text = sFileInProgress;
                }));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Creates the path one segment at a time from the left. Example: "C:\a\b" builds "C:\",
        /// then "C:\a\", then "C:\a\b\", creating each one that is missing. Returns true only when
        /// the full path exists afterwards. Any exception is logged with level 0, and false is
        /// returned.
        /// </summary>
        private bool check_Directory_Exist(string sDestPath)
        {
            bool direxists = false;
            try
            {
                Manager.WriteLog("Calling check_Directory_Exist() - " + sDestPath);
                if (!Directory.Exists(sDestPath))
                {
                    string MainDir = "";

                    foreach (string dir in sDestPath.Split('\\'))
                    {
                        // Create each directory if it does not already 
                        // exist. 
                        MainDir += dir + "\\";
                        if (!Directory.Exists(MainDir))
                            Directory.CreateDirectory(MainDir);
                    }
                }
                if (Directory.Exists(sDestPath))
                    direxists = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(check_Directory_Exist) - " + ex.Message.ToString(), 0);
            }
            return direxists;
        }
        /// <summary>
        /// Applies the patch for one catalog entry and moves it from Stage 7 to Stage 8 on success.
        /// A missing base or patch file only logs, and the entry stays at Stage 7 with no failure
        /// flag. A failed patch sets BB_APPLYPATCH_FAILED and Exception but also leaves the stage
        /// at 7.
        /// </summary>
        private void Apply_Patch_Routine(long lngCatID)
        {
            try
            {
                Manager.WriteLog("Apply_Patch_Routine()... " + lngCatID);

                // Only the first entry with this CatID at Stage 7 is used. With no match, nothing
                // happens except clearing the in-progress flag at the end.
                RestoreList cRL = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID && obj.Stage == 7);
                if (cRL != null)
                {
                    try
                    {
                        // The base file comes from bsStoreName and the patch file from StoreName,
                        // both in the Restore subfolder of the patch reference path.
                        cRL.bsBASE_FILE = AppendBS(Preferences.PatchRefPath) + "Restore\\" + cRL.bsStoreName;
                        cRL.bsPATCH_FILE = AppendBS(Preferences.PatchRefPath) + "Restore\\" + cRL.StoreName;

                        // Replace changes every ".rbx" in the path, not only the extension. The
                        // result gives the ".rbb" base file and the ".rbp" patch file names.
                        cRL.bsBASE_FILE = cRL.bsBASE_FILE.Replace(".rbx", ".rbb");
                        cRL.bsPATCH_FILE = cRL.bsPATCH_FILE.Replace(".rbx", ".rbp");

                        Manager.WriteLog("(" + cRL.CatID + ") => (B) => " + cRL.bsBASE_FILE + "; (P) => " + cRL.bsPATCH_FILE);
                        Manager.WriteLog("(" + cRL.CatID + ") => (B) => " + cRL.bsDCMP_DEST + "; (P) => " + cRL.DCMP_DEST);

                        if (File.Exists(cRL.bsBASE_FILE) && File.Exists(cRL.bsPATCH_FILE))
                        {
                            string bsDest = cRL.OrigName;
                            if (!Filters.Original_Location)
                            {
                                // Substring(2) drops the drive letter and colon. Example: OrigName
                                // "C:\data\f.txt" with Restore_Location "E:\R" gives
                                // "E:\R\data\f.txt".
                                bsDest = Filters.Restore_Location + cRL.OrigName.Substring(2);
                                if (cRL.BBCatID > 0)
                                {
                                    // When BBCatID is positive, the output goes into an RSplit
                                    // folder under the restore location, named only by the file
                                    // name, so the original subfolders are not kept.
                                    bsDest = System.IO.Path.Combine(Filters.Restore_Location, "RSplit\\" + Path.GetFileName(cRL.OrigName));
                                }
                            }
                            else
                            {
                                try
                                {
                                    if (cRL.BBCatID > 0)
                                    {
                                        // In the original location, a positive BBCatID places the
                                        // output in an RSplit folder beside the original file.
                                        bsDest = Path.Combine(Manager.AppendBS(System.IO.Path.GetDirectoryName(cRL.OrigName)), "RSplit\\" + Path.GetFileName(cRL.OrigName));
                                    }
                                }
                                catch (Exception) { }
                            }

                            Manager.WriteLog("(" + cRL.BBCatID + ") => APR DestPath : " + bsDest);
                            // The result is not checked. If the folder cannot be made, the failure
                            // appears later, in ApplyPatch.
                            check_Directory_Exist(Path.GetDirectoryName(bsDest));

                            // On success DCMP_DEST records where the output was really written.
                            // The base and patch files are then deleted, so this step cannot be
                            // run twice for the same entry.
                            if (ApplyPatch(cRL.bsBASE_FILE, cRL.bsPATCH_FILE, bsDest, cRL.OrigSize, cRL.bsOrigSize, cRL.BitBackupModule))
                            {
                                cRL.Stage = 8;
                                cRL.DCMP_DEST = bsDest;
                                Manager.WriteLog("(" + cRL.CatID + ") APR 1 - " + cRL.OrigName);
                                Manager.WriteLog("DELETING : " + cRL.bsPATCH_FILE);
                                File.Delete(cRL.bsPATCH_FILE);
                                Manager.WriteLog("DELETING : " + cRL.bsBASE_FILE);
                                File.Delete(cRL.bsBASE_FILE);
                                if (File.Exists(bsDest))
                                    Manager.WriteLog("APR Exist : " + bsDest);
                                else
                                    Manager.WriteLog("APR Not Exist : " + bsDest);
                            }
                            else
                            {
                                Manager.WriteLog("(" + cRL.CatID + ") APR 2 - " + cRL.OrigName);
                                cRL.BB_APPLYPATCH_FAILED = true;
                                cRL.Exception = "ApplyPatch failed.";
                                Manager.WriteLog("ApplyPatch failed : " + cRL.OrigName, 0);
                            }
                        }
                        else
                        {
                            if (!File.Exists(cRL.bsBASE_FILE))
                                Manager.WriteLog("Base file not exists - (" + cRL.OrigName + ") - " + cRL.bsBASE_FILE, 0);
                            else
                                Manager.WriteLog("Patch file not exists - " + cRL.bsPATCH_FILE, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions whose text contains "The system cannot find the file
                        // specified" are not logged; all others are logged at level 0 with the
                        // entry's name.
                        if (!ex.ToString().Contains("The system cannot find the file specified"))
                            Manager.WriteLog("Excp(Apply_Patch_Routine) - " + ex.Message.ToString() + "; Name - " + cRL.OrigName, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.ToString().Contains("The system cannot find the file specified"))
                    Manager.WriteLog("Excp(Apply_Patch_Routine) - " + ex.Message.ToString(), 0);
            }

            // There is no return inside either try block, so this flag is cleared on every path,
            // including after a caught exception.
            Filters.APPLYPATCH_IN_PROGRESS = false;
        }
        /// <summary>
        /// Returns 0 for success and 1 for any failure. Any nonzero exit code, any text on standard
        /// error, or any exception is turned into 1. The executable is looked for first in a fixed
        /// Program Files (x86) folder, then in the application's startup folder. If neither holds
        /// it, the missing file is only logged, Start throws, and the catch returns 1.
        /// </summary>
        public long ApplyPatchNew(string SourceFile, string PatchFile, string DestinationFile)
        {
            //Variables
            long exitCode = 0;
            string exeError = "";
            string exeOutput = "";
            try
            {
                Manager.WriteLog("ApplyPatchNew() Patch Apply - START");
                Manager.WriteLog("Applying patch(Please wait) - Filename: " + DestinationFile);
                Manager.WriteLog("Applying patch(Please wait) - SourceFile: " + SourceFile);
                Manager.WriteLog("Applying patch(Please wait) - PatchFile: " + PatchFile);
                Manager.WriteLog("Applying patch(Please wait) - DestinationFile: " + DestinationFile);

                Process p = new Process();
                //Getting the Exe path
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = AppendBS(@"C:\Program Files (x86)\Remote Backup") + "hpatchz.exe";

                if (!File.Exists(p.StartInfo.FileName))
                {
                    p.StartInfo.FileName = System.IO.Path.Combine(Application.StartupPath, "hpatchz.exe");
                    if (File.Exists(p.StartInfo.FileName))
                        Manager.WriteLog("Applying patch(Please wait) - Exepath(New): " + p.StartInfo.FileName);
                    else
                        Manager.WriteLog("Exe not exists: " + p.StartInfo.FileName, 0);
                }

                //Run hpatchz.exe with parameters
                p.StartInfo.Arguments = "-s-2m " + '"' + SourceFile + '"' + " " + '"' + PatchFile + '"' + " " + '"' + DestinationFile + '"';
                p.EnableRaisingEvents = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.Start();

                //Reading output and errors
                exeOutput = p.StandardOutput.ReadToEnd();
                Manager.WriteLog("ApplyPatchNew() - Output: " + exeOutput.ToString());
                exeError = p.StandardError.ReadToEnd();
                p.WaitForExit();

                //Extracting exit code to determine success
                exitCode = p.ExitCode;

                // Success needs both a zero exit code and empty standard error. A zero exit that
                // still writes text to standard error is treated as a failure.
                if (exitCode == 0 && string.IsNullOrEmpty(exeError))
                {
                    exitCode = 0; //Success
                }
                else
                {
                    Manager.WriteLog("Excp(ApplyPatchNew()) - " + "ExeError: " + exeError.ToString(), 0);
                    Manager.WriteLog("Excp(ApplyPatchNew()) - " + "ExitCode: " + exitCode.ToString(), 0);
                    Manager.WriteLog("Excp(ApplyPatchNew()) - " + "SourceFile: " + SourceFile.ToString(), 0);
                    Manager.WriteLog("Excp(ApplyPatchNew()) - " + "DestinationFile: " + DestinationFile.ToString(), 0);
                    Manager.WriteLog("Excp(ApplyPatchNew()) - " + "PatchFile: " + PatchFile.ToString(), 0);
                    exitCode = 1; //Failed
                }
                Manager.WriteLog("ApplyPatchNew() Patch Apply - END");
            }
            catch (Exception ex)
            {
                exitCode = 1;//Failed
                exeError = ex.Message.ToString();
                Manager.WriteLog("Excp(ApplyPatchNew()) - " + "Ex: " + ex.Message.ToString(), 0);
                Manager.WriteLog("Excp(ApplyPatchNew()) - " + "ExitCode: " + exitCode.ToString(), 0);
                Manager.WriteLog("Excp(ApplyPatchNew()) - " + "SourceFile: " + SourceFile.ToString(), 0);
                Manager.WriteLog("Excp(ApplyPatchNew()) - " + "DestinationFile: " + DestinationFile.ToString(), 0);
                Manager.WriteLog("Excp(ApplyPatchNew()) - " + "PatchFile: " + PatchFile.ToString(), 0);
            }
            return exitCode;
        }
        /// <summary>
        /// Applies one patch, using either the external executable or the Pwa library. The choice
        /// is made by iBiBackupModule: 1 uses ApplyPatchNew, and any other value uses PwaApplyPatch
        /// with status polling. Returns true only when the destination file exists. In the Pwa
        /// path, the file must also be readable and not in use. The lock-retry counter iLockRetry
        /// is shared by the catch block and the polling loop, so together they allow 30 retries.
        /// </summary>
        private bool ApplyPatch(string strSource, string strPatch, string strDest, double dblOrigSize, double dblBaseOrigSize, int iBiBackupModule)
        {
            long lResult = 0;
            long patchRunning;
            bool ReturnParams = false;
            long iSizeBase = 0;
            long iSizePatch = 0;
            int iLockRetry = 0;

            int i = 0;
            i = iBiBackupModule;

            RegistryKey myHKLM = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey sksubKey = myHKLM.OpenSubKey(@"Software\Quantum Tech, Inc.\Remote Backup\Settings");
            // The loop runs again only when the destination is locked by another process. That
            // retry waits a second between tries and gives up after 30 tries.
            while (true)
            {
                // The Priority value is read on each pass of the loop, with "0" as the default
                // when it is missing.
                int i32NiceMode = Convert.ToInt32(sksubKey.GetValue("Priority", "0"));
                try
                {
                    Manager.WriteLog("Calling ApplyPatch()");
                    Manager.WriteLog("Base      : " + strSource, 3);
                    Manager.WriteLog("Patch     : " + strPatch, 3);
                    Manager.WriteLog("Destfile  : " + strDest, 3);
                    Manager.WriteLog("ApplyPatch() - itBackupModule: " + i);

                    // An old destination is deleted first, so any file found later is the new
                    // output.
                    if (File.Exists(strDest))
                    {
                        Manager.WriteLog("DELETING : " + strDest);
                        File.Delete(strDest);
                    }

                    // The base and patch sizes are only logged; they do not affect the result.
                    if (File.Exists(strSource))
                    {
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(strSource);
                        iSizeBase = fileInfo.Length;
                        Manager.WriteLog("Base(L) : " + fileInfo.Length);
                    }

                    if (File.Exists(strPatch))
                    {
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(strPatch);
                        iSizePatch = fileInfo.Length;
                        Manager.WriteLog("Patch(L) : " + fileInfo.Length);
                    }

                    if (i == 1)
                    {
                        //for hpatchz.exe
                        AddStatus("Applying base and patch");
                        // Success here needs a 0 from ApplyPatchNew and the destination file
                        // present afterwards.
                        lResult = ApplyPatchNew(strSource, strPatch, strDest);

                        if (lResult == 0)
                        {
                            if (System.IO.File.Exists(strDest))
                                ReturnParams = true;
                            else
                                ReturnParams = false;
                        }
                        else
                        {
                            ReturnParams = false;
                        }
                        if (ReturnParams)
                            Manager.WriteLog("Base and Patch applied successfully!!!");
                    }
                    else
                    {
                        AddStatus("Applying base and patch");
                        // The argument order is patch, source, destination, which differs from
                        // ApplyPatchNew. The return value is not checked; progress comes only from
                        // PwaGetRunningStatus.
                        lResult = PwaApplyPatch(strPatch, strSource, strDest);
                        patchRunning = PwaGetRunningStatus();
                        // If the library finishes but the file never appears or stays in use,
                        // ReturnParams stays false; the status is read again after a pause, up to
                        // 30 times.
                        while (ReturnParams == false)
                        {
                            Manager.WriteLog("mStat - " + patchRunning);
                            // The status is read in three bands. A negative status is an error and
                            // returns false at once. A status of 65535 or more means the library
                            // has finished. Anything between 0 and 65534 means it is still
                            // running.
                            if (patchRunning < 0)
                            {
                                Manager.WriteLog("Excp(ApplyPatch) : couldn't apply patch, ERROR CODE: " + patchRunning + " Filename: " + strSource, 0);
                                return false;
                            }
                            else if (patchRunning >= 65535)
                            {
                                if (System.IO.File.Exists(strDest))
                                {
                                    // After the file appears, the code waits 3 seconds before
                                    // reading its length, giving the writer time to finish.
                                    Do_While_Delay(3000);
                                    System.IO.FileInfo info = new System.IO.FileInfo(strDest);
                                    Manager.WriteLog("fInfo.Length    - " + info.Length);
                                    Manager.WriteLog("dblOrigSize     - " + dblOrigSize);
                                    Manager.WriteLog("dblBaseOrigSize - " + dblBaseOrigSize);

                                    //check length
                                    if (info.Length <= 0 && dblOrigSize != 0 && dblBaseOrigSize != 0)
                                    {
                                        Do_While_Delay(3000);
                                        info = new System.IO.FileInfo(strDest);
                                        Manager.WriteLog("fInfo.Length-2    - " + info.Length);
                                        if (!(info.Length <= 0 && dblOrigSize != 0 && dblBaseOrigSize != 0))
                                        {
                                            if (!FileInUse(strDest))
                                            {
                                                Do_While_Delay(1000);
                                                ReturnParams = true;
                                            }
                                            else
                                                Manager.WriteLog("File in use  - " + strDest, 0);
                                        }
                                    }
                                    else
                                    {
                                        if (!FileInUse(strDest))
                                        {
                                            Do_While_Delay(1000);
                                            ReturnParams = true;
                                        }
                                        else
                                            Manager.WriteLog("File in use  - " + strDest, 0);
                                    }
                                }
                                // Each round that leaves ReturnParams false uses one of the 30
                                // shared retries, waits 1 second and reads the status again.
                                if (!ReturnParams)
                                {
                                    if (++iLockRetry > 30)
                                    {
                                        Manager.WriteLog("Excp(ApplyPatch) : output not ready - " + strDest, 0);
                                        return false;
                                    }
                                    Do_While_Delay(1000);
                                    patchRunning = PwaGetRunningStatus();
                                }
                            }
                            else
                            {
                                // This wait while the status is between 0 and 65534 has no retry
                                // limit. It ends only when the status turns negative or reaches
                                // 65535.
                                Do_While_Delay(1000);
                                patchRunning = PwaGetRunningStatus();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the sharing-violation message leads to a retry. continue restarts the
                    // whole pass, which deletes the destination again and reruns the patch. Once
                    // the shared counter goes past 30, the error is logged and false is returned.
                    if (ex.Message.Contains("The process cannot access the file because it is being used by another process") && ++iLockRetry <= 30)
                    {
                        Do_While_Delay(1000);
                        continue;
                    }
                    else
                    {
                        Manager.WriteLog("Excp(ApplyPatch) : Base File: " + strSource + " Error: " + ex.Message);
                        return false;
                    }
                }
                // A pass that ends without an exception leaves the loop, and ReturnParams becomes
                // the result.
                break;
            }
            return ReturnParams;
        }
        /// <summary>
        /// Tests by opening the file with OpenOrCreate and closing it at once. Any exception,
        /// including denied access or a missing folder, is reported as in use. A missing file in an
        /// existing folder is created by the open.
        /// </summary>
        private bool FileInUse(string path)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate))
                {
                    fs.Close();
                }
                return false;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Writes the outcome of one entry to the CATALOG table. On success RESTORE and RStatus are
        /// set to 0, and the entry moves to Stage 12. On failure the entry's current Stage is
        /// stored in RStatus. Only entries below Stage 12 are looked up, so an entry already at 12
        /// is not written again. Returns true only when a success update changed at least one row.
        /// </summary>
        private bool Reset_Marked_Files_New(long lngCatID, bool bSuccess)
        {
            string sQuery = "";
            bool sReturn = false;
            try
            {
                RestoreList cRL = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID && obj.Stage < 12);
                if (cRL != null)
                {
                    Manager.WriteLog("CALLING Reset_Marked_Files_New() - " + cRL.CatID, 3);

                    if (bSuccess)
                        sQuery = "UPDATE [CATALOG] SET [RESTORE] = 0, [RStatus] = 0 WHERE [ID] = " + lngCatID + "";
                    else
                        sQuery = "UPDATE [CATALOG] SET [RStatus] = " + cRL.Stage + " WHERE [ID] = " + lngCatID + "";

                    // set_Data returns 0 on error or when no row matched, and turns -1 into 1, so
                    // this test means the update took effect.
                    if (set_Data(sQuery) > 0)
                    {
                        Counters.DB_Update_Count++;
                        if (bSuccess)
                        {
                            cRL.Stage = 12;
                            sReturn = true;
                            cRL.DB_UPDATE_DONE = true;
                            Manager.WriteLog("RESET DONE - " + lngCatID);
                        }
                        else
                        {
                            cRL.DB_UPDATE_DONE = true;
                            Manager.WriteLog("RSTATUS UPDATED -" + lngCatID);
                        }

                        try
                        {
                            // The totals are rebuilt from the whole list each time, not
                            // incremented. Example: an overall count of 40 with 5 entries at Stage
                            // 12 gives 45.
                            Counters.Restore_Done_Count = Counters.Restore_Done_Count_Overall + cRestoreList.Count(item => item.Stage == 12);
                        }
                        catch { }

                        try
                        {
                            Counters.Bytes_Restored = Counters.Bytes_Restored_Overall + cRestoreList.Where(item => item.Stage == 12).Sum(item => item.OrigSize);
                        }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            // Single throws when there is no match or more than one match, and the
                            // catch ignores it. So the entry is removed from lstRestored only when
                            // exactly one matches.
                            FinalList cRM = lstRestored.Single(r => r.CatID == lngCatID);
                            if (cRM != null)
                                lstRestored.Remove(cRM);
                        }
                        catch { }

                        if (bSuccess)//Can't think of any probable point in future that it would reach here
                        {
                            Manager.WriteLog("RESET STAGE -" + lngCatID);
                            cRL.DB_UPDATE_DONE = false;
                            // A success update that changed no rows puts the entry back to Stage
                            // 10 with DB_UPDATE_DONE false.
                            cRL.Stage = 10;
                        }
                        else
                            cRL.DB_UPDATE_DONE = false;
                    }
                }
            }
            catch (StackOverflowException)
            {
                Manager.WriteLog("Excp(SOE)(RMF-N)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                // After an out-of-memory error is logged, Force_Resume is called instead of
                // returning normally with an error log.
                Manager.WriteLog("Excp(OME)(RMF-N)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files_New) - " + ex.Message.ToString(), 0);
            }
            return sReturn;
        }
        /// <summary>
        /// Sets RStatus in SETNAMES. When lngSetID is 0 or negative no WHERE clause is added, so
        /// every row is updated. Example: (3, 0) runs "UPDATE SETNAMES SET [RStatus] = 3" on the
        /// whole table. Errors are logged without a level.
        /// </summary>
        public void Update_SetNames_Status(int iStatus, long lngSetID)
        {
            try
            {
                Manager.WriteLog("Calling Update_SetNames_Status()...");

                string sQuery = "UPDATE SETNAMES SET [RStatus] = " + iStatus;
                if (lngSetID > 0)
                    sQuery += " WHERE [ID] = " + lngSetID;
                int retValue = set_Data(sQuery);
                Manager.WriteLog("SetNames records affected - " + retValue);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_SetNames_Status) - " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Runs one non-query statement on a new connection and returns the number of rows
        /// affected. A return of -1 is mapped to 1, so callers testing for a value above 0 count it
        /// as success. Errors are logged and give 0, and a DB_Type that is neither Access nor SQL
        /// also gives 0. Application.DoEvents runs before every return except the early one for an
        /// empty query.
        /// </summary>
        private int set_Data(string sQuery)
        {
            int iReturn = 0;
            try
            {
                Manager.WriteLog("QUERY - " + sQuery);
                if (string.IsNullOrEmpty(sQuery))
                    return 0;

                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    try
                    {
                        using (OleDbConnection cnDB = new OleDbConnection(DBConn.Conn_String))
                        using (OleDbCommand olCommand = new OleDbCommand(sQuery, cnDB))
                        {
                            cnDB.Open();
                            iReturn = olCommand.ExecuteNonQuery();
                            Manager.WriteLog("Records Affected " + iReturn.ToString());
                            cnDB.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    try
                    {
                        using (SqlConnection cnDB = new SqlConnection(DBConn.Conn_String))
                        using (SqlCommand sqlCommand = new SqlCommand(sQuery, cnDB))
                        {
                            // A CommandTimeout of 0 lets the SQL Server command run without a time
                            // limit.
                            sqlCommand.CommandTimeout = 0;
                            cnDB.Open();
                            iReturn = sqlCommand.ExecuteNonQuery();
                            Manager.WriteLog("Records Affected " + iReturn.ToString());
                            cnDB.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0);
            }
            Application.DoEvents();
            if (iReturn == -1) iReturn = 1;
            return iReturn;
        }
        /// <summary>
        /// Deletes the row with this ID from the table named by CurrentDBName and
        /// CurrentDBTableName, using the three-part SQL Server form database.dbo.table. The
        /// execution, error handling and -1-to-1 mapping follow set_Data.
        /// </summary>
        private int set_Data_TempDB(long lngCatID)
        {
            int iReturn = 0;
            try
            {
                string sQuery = "DELETE FROM " + CurrentDBName + ".dbo." + CurrentDBTableName + " WHERE [ID] = " + lngCatID;
                Manager.WriteLog("QUERY(TempDB) - " + sQuery, 3);
                if (string.IsNullOrEmpty(sQuery))
                    return 0;

                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    try
                    {
                        using (OleDbConnection cnDB = new OleDbConnection(DBConn.Conn_String))
                        using (OleDbCommand olCommand = new OleDbCommand(sQuery, cnDB))
                        {
                            cnDB.Open();
                            iReturn = olCommand.ExecuteNonQuery();
                            Manager.WriteLog("Records Affected " + iReturn.ToString());
                            cnDB.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data_TempDB) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    try
                    {
                        using (SqlConnection cnDB = new SqlConnection(DBConn.Conn_String))
                        using (SqlCommand sqlCommand = new SqlCommand(sQuery, cnDB))
                        {
                            sqlCommand.CommandTimeout = 0;
                            cnDB.Open();
                            iReturn = sqlCommand.ExecuteNonQuery();
                            Manager.WriteLog("Records Affected " + iReturn.ToString());
                            cnDB.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data_TempDB) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(set_Data_TempDB) - " + ex.Message.ToString(), 0);
            }
            Application.DoEvents();
            if (iReturn == -1) iReturn = 1;
            return iReturn;
        }
        /// <summary>
        /// Runs a query and returns the first result table. It returns null for an empty query, for
        /// any caught error, or when the query returns no result set, so callers must check for
        /// null. The Access branch runs under lock(this); the SQL branch does not.
        /// </summary>
        private DataTable get_Data(string sQuery)
        {
            Manager.WriteLog("CALLING get_Data()...");
            DataSet dsCDB = new DataSet();
            try
            {
                Manager.WriteLog("QUERY - " + sQuery);
                if (string.IsNullOrEmpty(sQuery))
                    return null;

                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    try
                    {
                        lock (this)
                        {
                            using (OleDbConnection cnDB = new OleDbConnection(DBConn.Conn_String))
                            {
                                OleDbCommand olCommand = new OleDbCommand(sQuery, cnDB);
                                cnDB.Open();
                                OleDbDataAdapter da = new OleDbDataAdapter();
                                da.SelectCommand = olCommand;
                                da.Fill(dsCDB);
                                cnDB.Close();
                                da = null;
                                olCommand = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // "System resource exceeded" waits 3 seconds and "Unspecified error" waits
                        // 2 seconds. Neither retries the query; the method then returns what was
                        // filled, usually null.
                        if (ex.Message.ToString().Contains("System resource exceeded"))
                        {
                            Manager.WriteLog("SRE(get_Data) - ", 3);
                            Do_While_Delay(3000);
                        }
                        else if (ex.Message.ToString().Contains("Unspecified error"))
                        {
                            Manager.WriteLog("UE(get_Data) - ", 3);
                            Do_While_Delay(2000);
                        }
                        else
                            Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    try
                    {
                        using (SqlConnection cnDB = new SqlConnection(DBConn.Conn_String))
                        {
                            SqlCommand sqlCommand = new SqlCommand(sQuery, cnDB);
                            sqlCommand.CommandTimeout = 0;
                            cnDB.Open();
                            SqlDataAdapter da = new SqlDataAdapter();
                            da.SelectCommand = sqlCommand;
                            da.Fill(dsCDB);
                            cnDB.Close();
                            da = null;
                            sqlCommand = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().Contains("System resource exceeded"))
                        {
                            Manager.WriteLog("SRE(get_Data) - ", 3);
                            Do_While_Delay(3000);
                        }
                        else if (ex.Message.ToString().Contains("Unspecified error"))
                        {
                            Manager.WriteLog("UE(get_Data) - ", 3);
                            Do_While_Delay(2000);
                        }
                        else
                            Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
            }

            if (dsCDB != null)
            {
                if (dsCDB.Tables.Count > 0)
                    return dsCDB.Tables[0];
                else
                    return null;
            }
            else
                return null;
        }
        /// <summary>
        /// Restores one SQL Server catalog entry. Only entries whose Plugin is "SQL Server" with
        /// this CatID are found. A ".rbsql" extension, in any letter case, goes to SQLRestore; any
        /// other non-empty extension goes to SQLRestoreUsingQuery. No match or no extension returns
        /// false. SubStatus is set before the restore starts.
        /// </summary>
        private bool RestoreSQLDB(long lngCatID)
        {
            bool bRetVal = false;
            try
            {
                Manager.WriteLog("Calling RestoreSQLDB() - " + lngCatID);
                RestoreList cFRL = cRestoreList.FirstOrDefault(obj => (obj.Plugin == "SQL Server" && obj.CatID == lngCatID));
                if (cFRL != null)
                {
                    string sName = Path.GetFileNameWithoutExtension(cFRL.OrigName);
                    string sExt = Path.GetExtension(cFRL.OrigName);
                    cFRL.SubStatus = "Restoring SQL Database: " + sName;
                    Manager.WriteLog("Filename  - " + cFRL.OrigName);
                    Manager.WriteLog("Extension - " + sExt);
                    Manager.WriteLog("DCMP_DEST - " + cFRL.DCMP_DEST);
                    if (!string.IsNullOrEmpty(sExt))
                    {
                        //Added check for extension
                        if (sExt.ToLower() == ".rbsql")
                            bRetVal = SQLRestore(lngCatID);
                        else
                            bRetVal = SQLRestoreUsingQuery(lngCatID);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(RestoreSQLDB) - " + ex.Message.ToString(), 0);
            }
            return bRetVal;
        }
    }
}
