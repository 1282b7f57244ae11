/*
 * Handles the late stages of a restore on this form: joining split backup pieces back into a
 * restored file, marking list items as finished, loading preferences, flagging catalog rows for a
 * restore-all and refreshing the progress display. Unite_RSplitFile drives the join. It finds the
 * first ".001" piece, works out the destination from the catalog name and the Filters settings,
 * and runs the unite executable through Unite_Files. It then deletes the pieces and moves the
 * item's Stage from 10 to 12. Items in cRestoreList and the Counters values are shared state:
 * Stage 12 with DB_UPDATE_DONE false is what MC_Update_Success_Items looks for, and the counters
 * feed Update_Progress. Unqualified File, Path and Directory resolve to Delimon.Win32.IO because
 * System.IO is not imported, and calls that need System.IO name it in full.
 */
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Delimon.Win32.IO;

namespace GarleVik
{
	public partial class RestoreProgress : Form
	{
        /// <summary>
        /// Runs only when Filters.USE_MULTICORE is set. It starts Delete_Data(item, 12) for every
        /// item at Stage 12 whose DB_UPDATE_DONE is still false. Errors for one item are swallowed
        /// so the rest are still tried, and an error outside the loop ends the method quietly.
        /// </summary>
        private void MC_Update_Success_Items()
        {
            try
            {
                if (Filters.USE_MULTICORE)
                {
                    // ToList evaluates the filter once, so the loop walks a fixed list of items
                    // picked before any flag is changed.
                    var success_items = cRestoreList.Where(item => item.Stage == 12 && !item.DB_UPDATE_DONE).ToList();
                    if (success_items != null)
                    {
                        Manager.WriteLog("MC_Update_Success_Items - " + success_items.Count);
                        if (success_items.Count > 0)
                        {
                            foreach (var success_item in success_items)
                            {
                                try
                                {
                                    Task tUpdate = Delete_Data(success_item, 12);
                                    // The task is not awaited and IsCompleted is read straight
                                    // after the call. A task still running at that moment leaves
                                    // DB_UPDATE_DONE false, and the item is picked again on a
                                    // later call.
                                    if (tUpdate.IsCompleted)
                                        success_item.DB_UPDATE_DONE = true;
                                }
                                catch
                                {
                                }
                            }
                        }
                        success_items = null;
                    }
                }
            }
            catch
            {
            }
        }

        // Create ZeroByte BB File
        public void CreateZeroBytesFile(string filename)
        {
            // Ensuring the folder and creating the file sit in separate try blocks. A failure in
            // the folder step is only logged, and the create is still attempted.
            Manager.WriteLog("CALLING CreateZeroBytesFile()...");

            try
            {
                check_Directory_Exist(Path.GetDirectoryName(filename));
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(CreateZeroBytesFile(1)) - " + ex.Message.ToString(), 0);
            }

            try
            {
                // The using block disposes the returned stream at once, so the file is left with
                // no content and no handle held open.
                using (File.Create(filename)) { }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(CreateZeroBytesFile()) - " + ex.Message.ToString(), 0);
                Manager.WriteLog("Excp(CreateZeroBytesFile()) - filename: " + filename.ToString(), 0);
            }
        }
        /// <summary>
        /// Returns true once the join has run, and later cleanup never resets that. It returns
        /// false when the unite executable is missing, when no first piece is found or the catalog
        /// gives no name, when the destination folder cannot be made, or when Unite_Files fails.
        /// sSource is the file whose folder and base name locate the pieces. For example,
        /// "D:\R\data.mdf" makes the method look for "D:\R\data.001".
        /// </summary>
        private bool Unite_RSplitFile(long lngBBCatID, string sSource)
        {
            bool bOut = false;
            string sDestFile = "";
            string sOrigName = "";

            string sLogHeader = "Unite - " + lngBBCatID + "=> ";

            try
            {
                string sFoundFile = "";
                string sDestinationFile = "";
                string sSourceFile = "";

                Manager.WriteLog(sLogHeader + "Unite_RSplitFile() - " + sSource, 3);

                // exe path, source file with path, destination file with path
                string sEXEPath = AppendBS(Application.StartupPath) + "GSplit\\GUnite.exe";

                // Without the executable nothing can be joined, so the method returns before
                // deleting or creating any file.
                if(!File.Exists(sEXEPath))
                {
                    Manager.WriteLog(sLogHeader + "File not exist - " + sEXEPath, 3);
                    return bOut;
                }

                try
                {
                    // Delete rbb, rbp files if any associated for the files
                    if(!string.IsNullOrEmpty(sSource))
                    {
                        // A ".rbb" source is replaced by the file name of the first list item with
                        // this catalog ID, kept in the same folder. For example, "D:\R\data.rbb"
                        // with OrigName "C:\db\data.mdf" becomes "D:\R\data.mdf", and that new
                        // name drives the ".001" search below.
                        if (sSource.EndsWith(".rbb"))
                        {
                            string sSPath = "";
                            var item = cRestoreList.Where(c => c.BBCatID == lngBBCatID).FirstOrDefault();
                            if (item != null)
                            {
                                sSPath = Path.GetDirectoryName(sSource);
                                sSource = Path.Combine(sSPath, Path.GetFileName(item.OrigName));
                                Manager.WriteLog(sLogHeader + "sSource - " + sSource, 3);
                            }

                            // Every item sharing the catalog ID is visited. For each, its
                            // StoreName without ".rbx" is tried with ".rbb" and ".rbp" in that
                            // folder, and a failure on one item does not stop the rest. If no item
                            // matched above, sSPath stays empty and these names are relative.
                            var rbb_items = cRestoreList.Where(c => c.BBCatID == lngBBCatID).ToList();
                            if (rbb_items != null)
                            {
                                foreach (var obj_rbb_item in rbb_items)
                                {
                                    try
                                    {
                                        string sRBB_rbbfile = Path.Combine(sSPath, obj_rbb_item.StoreName.Replace(".rbx", ""));

                                        if (File.Exists(sRBB_rbbfile + ".rbb"))
                                        {
                                            Manager.WriteLog(sLogHeader + "DELE - " + sRBB_rbbfile + ".rbb", 3);
                                            File.Delete(sRBB_rbbfile + ".rbb");
                                        }

                                        if (File.Exists(sRBB_rbbfile + ".rbp"))
                                        {
                                            Manager.WriteLog(sLogHeader + "DELE - " + sRBB_rbbfile + ".rbp", 3);
                                            File.Delete(sRBB_rbbfile + ".rbp");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Despite its name, sDestinationFile holds the folder of sSource. It is reused
                    // later as the folder whose pieces get deleted.
                    sDestinationFile = Path.GetDirectoryName(sSource);
                    sSourceFile = Path.GetFileNameWithoutExtension(sSource) + ".001";

                    Manager.WriteLog(sLogHeader + "Source - " + sDestinationFile + "\\" + sSourceFile, 3);

                    // The search walks all subfolders, but only an exact match on folder plus
                    // "<base>.001" is accepted. A same-named piece in a subfolder, or a name that
                    // merely contains that text, is passed over.
                    var directoryfiles = System.IO.Directory.EnumerateFiles(sDestinationFile, "*.*", System.IO.SearchOption.AllDirectories)
                              .Where(s => s.Contains(sSourceFile));
                    if (directoryfiles != null)
                    {
                        foreach (string file_found in directoryfiles)
                        {
                            if (System.IO.Path.Combine(sDestinationFile, sSourceFile) == file_found)
                            {
                                sFoundFile = file_found;
                                Manager.WriteLog(sLogHeader + "File exist - " + sFoundFile, 3);
                                break;
                            }
                        }
                    }
                    else
                    {
                        Manager.WriteLog(sLogHeader + "File not exist - " + System.IO.Path.Combine(sDestinationFile, sSourceFile), 3);
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Unite_RSplitFile) - " + ex.Message.ToString(), 0);
                }

                // When nothing matched, sFoundFile stays empty, so the method only logs and
                // returns false.
                if (!string.IsNullOrEmpty(sFoundFile))
                {
                    // The destination name comes from the first FILENAME row in BBCATALOG for this
                    // ID, not from cRestoreList.
                    sOrigName = get_RS_OrigName(lngBBCatID);

                    if (!string.IsNullOrEmpty(sOrigName))
                    {
                        Manager.WriteLog(sLogHeader + "sBBOrigName => " + sOrigName, 3);

                        // With a restore location set and original location off, the name is moved
                        // under Restore_Location. A name containing Preferences.TempPath loses
                        // that text. Any other name loses its first two characters, such as a
                        // drive "C:", so "C:\db\data.mdf" with Restore_Location "E:\Out" gives
                        // "E:\Out\db\data.mdf".
                        if (!string.IsNullOrEmpty(Filters.Restore_Location) && (!Filters.Original_Location))
                        {
                            if (sOrigName.Contains(Preferences.TempPath))
                                sDestFile = Filters.Restore_Location + "\\" + sOrigName.Replace(Preferences.TempPath, "");
                            else
                                sDestFile = Filters.Restore_Location + sOrigName.Substring(2);
                        }
                        else
                            sDestFile = sOrigName;

                        // Check if "Most_Recent_Version" = false; If false, then we need to create the date folder in order to copy original 
                        // file to restored location. This is to avoid copy-current->copy-paster->overwrite when multiple file of same named is processed
                        // If Most_Recent_Version = true, the file that exist will be over written
                        try
                        {
                            if(Filters.Most_Recent_Version == false)
                            {
                                //Original_Location
                                var rs = cRestoreList.Where(c => c.BBCatID == lngBBCatID).FirstOrDefault();
                                if(rs!=null)
                                {
                                    // The folder name is the item's DateStamp text with spaces,
                                    // dashes, dots, commas, colons and slashes removed. The
                                    // remaining characters form the name, and that text follows
                                    // the current culture's date format.
                                    string sDS = rs.DateStamp.ToString().Replace(" ", "");
                                    sDS = sDS.Replace("-", "");
                                    sDS = sDS.Replace(".", "");
                                    sDS = sDS.Replace(",", "");
                                    sDS = sDS.Replace(":", "");
                                    sDS = sDS.Replace("/", "");
                                    Manager.WriteLog(sLogHeader + "DateFolder => " + sDS, 3);

                                    string sDir = sDestFile;
                                    // With an extension, the date folder is inserted between
                                    // folder and file name, as in "E:\Out\db\<stamp>\data.mdf".
                                    // Without one, it is appended as the last folder and the
                                    // destination becomes that folder. Errors here are swallowed,
                                    // and sDestFile keeps whatever value it had reached.
                                    if (Path.HasExtension(sDestFile))
                                    {
                                        sDir = Path.GetDirectoryName(sDestFile);

                                        string y = Path.GetFileName(sDestFile);
                                        sDestFile = Path.Combine(sDir, sDS);
                                        
                                        if (!Directory.Exists(sDestFile))
                                            Directory.CreateDirectory(sDestFile);

                                        sDestFile = Path.Combine(sDestFile, y);
                                    }
                                    else
                                    {
                                        sDestFile = Path.Combine(sDestFile, sDS);

                                        if(!Directory.Exists(sDestFile))
                                            Directory.CreateDirectory(sDestFile);
                                    }
                                }
                            }
                        }
                        catch{}

                        Manager.WriteLog(sLogHeader + "sDestPath => " + sDestFile, 3);
                        Manager.WriteLog(sLogHeader + "sEXEPath => " + sEXEPath, 3);

                        try
                        {
                            // Joining runs only when check_Directory_Exist returns true for the
                            // destination's folder. Otherwise the failure is logged and bOut stays
                            // false.
                            if (check_Directory_Exist(Path.GetDirectoryName(sDestFile)))
                            {
                                // Delete FS restored file with sBBOrgName (Ex: C:\temp\test.sql) if exist
                                // Because FS merge will fail if file exist
                                try
                                {
                                    if (File.Exists(sDestFile))
                                    {
                                        Manager.WriteLog("DELE -  " + sDestFile);
                                        File.Delete(sDestFile);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Manager.WriteLog("Excp(Unite_RSplitFile) - " + ex.Message.ToString(), 0);
                                }

                                // Unite_Files gets the first piece and the final path. It reports
                                // success once the executable has exited.
                                if (Unite_Files(sFoundFile, sDestFile, sEXEPath))
                                {
                                    Manager.WriteLog("Success => " + sLogHeader + sDestFile, 3);
                                    bOut = true;

                                    // Final list
                                    try
                                    {
                                        var item = cRestoreList.Where(c => c.BBCatID == lngBBCatID).FirstOrDefault();
                                        if (item != null)
                                        {
                                            // Stage 10 on the first matching item records the
                                            // join. The block further down looks for exactly this
                                            // value before moving the item to 12.
                                            item.Stage = 10;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // Delete sDestination ban
                                    try
                                    {
                                        // When the ".rbb" step ran, sSource is the rewritten name,
                                        // not the name passed in.
                                        if (File.Exists(sSource))
                                        {
                                            Manager.WriteLog(sLogHeader + "DELE - " + sSource, 3);
                                            File.Delete(sSource);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(Unite_RSplitFile) - " + ex.Message.ToString(), 0);
                                    }

                                    // The trailing dot limits the pattern to files named
                                    // "<base>.<ext>". For example, "data." matches data.001,
                                    // data.002 and so on in the source folder.
                                    sSourceFile = Path.GetFileNameWithoutExtension(sSource) + ".";
                                    // Only the top folder is searched here, unlike the recursive
                                    // search for the first piece. Any file there whose name starts
                                    // with the same base and a dot is removed, not just the
                                    // numbered pieces.
                                    var directoryfiles = System.IO.Directory.EnumerateFiles(sDestinationFile, "*.*", System.IO.SearchOption.TopDirectoryOnly)
                                              .Where(s => System.IO.Path.GetFileName(s).StartsWith(sSourceFile, StringComparison.Ordinal));
                                    if (directoryfiles != null)
                                    {
                                        // Count() enumerates the folder once for the log, and the
                                        // foreach enumerates it a second time.
                                        Manager.WriteLog(sLogHeader + "DELE - " + directoryfiles.Count(), 3);

                                        foreach (string dirfile_found in directoryfiles)
                                        {
                                            try
                                            {
                                                if (File.Exists(dirfile_found))
                                                {
                                                    Manager.WriteLog(sLogHeader + "DELE - " + dirfile_found, 3);
                                                    File.Delete(dirfile_found);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Manager.WriteLog("Excp(Unite_RSplitFile) - " + ex.Message.ToString(), 0);
                                            }
                                        }

                                        bOut = true;

                                        // DoEvents lets the form handle pending messages between
                                        // the deletions and the next steps.
                                        Application.DoEvents();
                                    }

                                    // Delete RS File
                                    try
                                    {
                                        // Picks the first item for this ID with a non-empty
                                        // RSExeFile. When none exists, this step ends through the
                                        // empty catch and the join result is unaffected.
                                        var rs_exe_item = cRestoreList.Where(c => c.BBCatID == lngBBCatID && c.RSExeFile != "").FirstOrDefault();
                                        Manager.WriteLog("RS => RSExeFile - " + rs_exe_item.RSExeFile, 3);
                                        if (File.Exists(rs_exe_item.RSExeFile))
                                        {
                                            Manager.WriteLog(sLogHeader + " => DELE - " + rs_exe_item.RSExeFile, 3);
                                            File.Delete(rs_exe_item.RSExeFile);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        var united_item = cRestoreList.Where(c => c.BBCatID == lngBBCatID).FirstOrDefault();
                                        if (united_item != null)
                                        {
                                            if (united_item.Stage == 10)
                                            {
                                                // Only an item still at Stage 10 is passed to
                                                // Delete_Data with 12. Unlike
                                                // MC_Update_Success_Items, the task is waited on
                                                // here, so Stage 12 and DB_UPDATE_DONE are set
                                                // together and that method will not pick the item
                                                // up. An exception from the wait skips clearing
                                                // RS_UNITE_IN_PROGRESS.
                                                Task tDelete = Delete_Data(united_item, 12);
                                                tDelete.Wait();
                                                if (tDelete.IsCompleted)
                                                {
                                                    united_item.Stage = 12;
                                                    united_item.DB_UPDATE_DONE = true;
                                                }
                                                Filters.RS_UNITE_IN_PROGRESS = false;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    Manager.WriteLog(sLogHeader + "Failed - " + sOrigName, 3);
                                    bOut = false;
                                }
                            }
                            else
                                Manager.WriteLog(sLogHeader + "Unable to create directory - " + sDestFile, 3);
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Unite_RSplitFile) - " + ex.Message.ToString(), 0);
                        }
                    }
                    else
                        Manager.WriteLog(sLogHeader + "Unable to get Filename in BBCatalog.", 3);
                }
                else
                    Manager.WriteLog(sLogHeader + "File not exist - " + System.IO.Path.Combine(sDestinationFile, sSourceFile), 3);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Unite_RSplitFile) - " + ex.Message.ToString(), 0);
            }

            // Copy from RS temp to original path with file name as RS has in DB
            // This is required in order for PS to read the database file
            if (bOut)
            {
                try
                {
                    // Items for the "SQL Server" plugin get all their path fields pointed at the
                    // catalog name, and the joined file is copied over that name with overwrite
                    // on. When the destination was moved to a restore location or date folder,
                    // this leaves a second copy at the original path. Errors are swallowed and do
                    // not change the result.
                    var item1 = cRestoreList.Where(c => c.BBCatID == lngBBCatID && c.Plugin == "SQL Server").ToList();
                    if(item1.Count >0)
                    {
                        foreach (var item in item1)
                        {
                            item.File = sOrigName;
                            item.Filename = sOrigName;
                            item.OrigName = sOrigName;
                            item.DCMP_DEST = sOrigName;
                        }
                    }
                    if (File.Exists(sDestFile))
                        File.Copy(sDestFile, sOrigName, true);
                }
                catch (Exception)
                {
                }
            }

            return bOut;
        }

        /// <summary>
        /// Returns false if the first piece or the executable is missing, or if any step throws.
        /// Otherwise it starts the executable with the window hidden and the arguments "\"&lt;first
        /// piece&gt;\" -u \"&lt;destination&gt;\"", and returns true after it exits. The exit code
        /// is never read, so true means only that the process ran to its end.
        /// </summary>
        private bool Unite_Files(string sSourceFile_withPath, string sDestinationFile_withPath, string sGunite_exe_Location_withPath)
        {
            bool bOut = false;
            try
            {
                try
                {
                    Manager.WriteLog("Unite_Files - Source path - " + sSourceFile_withPath);
                    Manager.WriteLog("Unite_Files - Destpath - " + sDestinationFile_withPath);
                    Manager.WriteLog("Unite_Files - EXE path - " + sGunite_exe_Location_withPath);

                    //check if source file EXISTs or NOT
                    if (!System.IO.File.Exists(sSourceFile_withPath))
                    {
                        return bOut;
                    }
                }
                catch (Exception)
                {
                    return bOut;
                }

                try
                {
                    //check if exe EXISTs or NOT
                    if (!System.IO.File.Exists(sGunite_exe_Location_withPath))
                    {
                        return bOut;
                    }
                }
                catch (Exception)
                {
                    return bOut;
                }

                ProcessStartInfo pInfo = new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Manager.WriteLog("Unite_Files - InProgress");

                string sCommands = "\"" + sSourceFile_withPath + "\" -u \"" + sDestinationFile_withPath + "\"";


                ProcessStartInfo uniteInfo = pInfo ?? new ProcessStartInfo();
                uniteInfo.FileName = sGunite_exe_Location_withPath;
                uniteInfo.Arguments = sCommands;
                // The "runas" verb asks Windows to start the process elevated when it is started
                // through the shell.
                uniteInfo.Verb = "runas";

                using (Process p = Process.Start(uniteInfo))
                {
                    // WaitForExit has no timeout, so the caller is held for as long as the
                    // executable runs.
                    p.WaitForExit();
                    p.Close();
                    bOut = true;
                }
                Manager.WriteLog("Unite_Files - Completed - " + bOut.ToString());

                return bOut;

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Unite_Files) - " + ex.Message.ToString(), 0);
                return bOut;
            }
        }
        /// <summary>
        /// Returns BBChunkCount from the CATALOG row with the given ID. It returns 0 when there is
        /// no row, when the value is DBNull, or when anything throws. With multicore on, the table
        /// is named with database and schema in full. The value passes through Convert.ToInt32, so
        /// a count above Int32.MaxValue throws, is logged and yields 0.
        /// </summary>
        private long get_BBChunkCount(long lngCatID)
        {
            long lngOut = 0;
            string sQuery = "";

            try
            {
                Manager.WriteLog("Calling get_BBChunkCount()...");

                if (Filters.USE_MULTICORE)
                    sQuery = "SELECT BBChunkCount FROM RBBACKUP.dbo.[CATALOG] WHERE [ID] = " + lngCatID;
                else
                    sQuery = "SELECT BBChunkCount FROM [CATALOG] WHERE [ID] = " + lngCatID;

                DataTable dt = get_Data(sQuery);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        lngOut = Convert.ToInt32((dt.Rows[0]["BBChunkCount"] == DBNull.Value) ? 0 : (Convert.ToInt32(dt.Rows[0]["BBChunkCount"])));

                        if(lngOut == 0)
                            Manager.WriteLog("BBChunkCount is zeror for CatID - " + lngCatID);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_BBChunkCount) - " + ex.Message.ToString(), 0);
            }
            return lngOut;
        }

        /// <summary>
        /// Returns FILENAME from the first BBCATALOG row for the ID. It returns an empty string
        /// when there is no row, when the value is DBNull, or when the query throws. Both the start
        /// and the end are logged, the end together with the result.
        /// </summary>
        private string get_RS_OrigName(long lngBBCatID)
        {
            string sOut = "";
            try
            {
                Manager.WriteLog("get_RS_OrigName() START => " + lngBBCatID);

                string sQuery = "SELECT [FILENAME] FROM [BBCATALOG] WHERE BBCATID = " + lngBBCatID;

                DataTable dt = get_Data(sQuery);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        sOut = Convert.ToString((dt.Rows[0]["FILENAME"] == DBNull.Value) ? "" : (Convert.ToString(dt.Rows[0]["FILENAME"])));
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_RS_OrigName) - " + ex.Message.ToString(), 0);
            }
            Manager.WriteLog("get_RS_OrigName() END => " + lngBBCatID + " => " + sOut);
            return sOut;
        }

        // Used for single item restore
        private bool Delete_Restored_Files(RestoreList Del_item)
        {
            bool bOut = false;
            try
            {
                // When set_Data_TempDB returns a positive value for the item's CatID, the item
                // moves to Stage 12 and the done counters are rebuilt. Restore_Done_Count becomes
                // the overall count plus the Stage 12 items in cRestoreList, so an overall of 100
                // with three Stage 12 items gives 103. Bytes_Restored likewise adds their
                // OrigSize. Update_Progress runs in either case.
                Manager.WriteLog("CALLING Delete_Restored_Files() - " + Del_item.CatID + " - " + Del_item.OrigName, 3);

                if (set_Data_TempDB(Del_item.CatID) > 0)
                {
                    Counters.DB_Update_Count++;
                    Del_item.Stage = 12;

                    Manager.WriteLog("RESET DONE(P)   - " + Del_item.CatID);
                    Manager.WriteLog("DB_Update_Count - " + Counters.DB_Update_Count);
                    Manager.WriteLog("DB_Update_Count - " + lstRestored.Count);

                    try
                    {
                        Counters.Restore_Done_Count = Counters.Restore_Done_Count_Overall + cRestoreList.Where(item => item.Stage == 12).Count();
                    }
                    catch { }

                    try
                    {
                        Counters.Bytes_Restored = Counters.Bytes_Restored_Overall + cRestoreList.Where(item => item.Stage == 12).Sum(item => item.OrigSize);
                    }
                    catch { }
                }

                Update_Progress();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_Restored_Files) - " + ex.Message.ToString(), 0);
            }
            return bOut;
        }
        private void Parallel_Restore()
        {
            try
            {
            }
            catch
            {
            }
        }
        /// <summary>
        /// Loads the first PREFERENCES row into Preferences. FTPLogin, FTPPassword, ServerURL and
        /// Authentication pass through DecryptString, and the other fields are stored as read.
        /// Defaults are applied afterwards, even when the query failed or returned no row.
        /// </summary>
        private void get_Preferences_Info()
        {
            Manager.WriteLog("CALLING get_Preferences_Info()...");

            try
            {
                var sQuery = "SELECT * FROM PREFERENCES";
                DataTable dt = get_Data(sQuery);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        Preferences.TempPath = Convert.ToString(dt.Rows[0]["TempPath"]);
                        Preferences.PatchRefPath = Convert.ToString(dt.Rows[0]["PatchRefPath"]);
                        Preferences.FTPLogin = DecryptString(Convert.ToString(dt.Rows[0]["FTPLogin"]));
                        Preferences.FTPPassword = DecryptString(Convert.ToString(dt.Rows[0]["FTPPassword"]));
                        Preferences.ServerURL = DecryptString(Convert.ToString(dt.Rows[0]["ServerURL"]));
                        Preferences.FTPPort = Convert.ToString(dt.Rows[0]["FTPPort"]);
                        Preferences.Authentication = DecryptString(Convert.ToString(dt.Rows[0]["Authentication"]));
                        Preferences.FIBPatchRefPath = Convert.ToString(dt.Rows[0]["FIBTempPath"]);

                        try
                        {
                            // ENC_CHECK starts at 0 and ENC_CHECK_ERR at false. A DBNull becomes
                            // "0". Text that does not parse as an Int16 sets ENC_CHECK_ERR and
                            // leaves ENC_CHECK at 0.
                            Preferences.ENC_CHECK_ERR = false;
                            
                            Preferences.ENC_CHECK = 0;
                            string sChk = (dt.Rows[0]["EncCheck"] != System.DBNull.Value ? Convert.ToString(dt.Rows[0]["EncCheck"]) : "0");
                            if (!string.IsNullOrEmpty(sChk))
                                Preferences.ENC_CHECK = Convert.ToInt16(sChk);
                        }
                        catch (Exception)
                        {
                            Preferences.ENC_CHECK_ERR = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            Manager.WriteLog("EncCheck - " + Preferences.ENC_CHECK.ToString(), 0);

            // After these fallbacks none of the three paths is empty. TempPath is forced to end in
            // a backslash, which Unite_RSplitFile relies on: it removes TempPath from a catalog
            // name and adds its own backslash, so exactly one separator remains.
            if (string.IsNullOrEmpty(Preferences.TempPath))
                Preferences.TempPath = @"C:\Temp\Rbackup\";

            if (!Preferences.TempPath.EndsWith("\\"))
                Preferences.TempPath = Preferences.TempPath + "\\";

            if (string.IsNullOrEmpty(Preferences.PatchRefPath))
                Preferences.PatchRefPath = @"C:\Temp\Rbackup\";

            if (string.IsNullOrEmpty(Preferences.FIBPatchRefPath))
                Preferences.FIBPatchRefPath = @"C:\Temp\Rbackup\";

            // Each patch path gets "BitBackup\" appended unless it already contains "BitBackup",
            // and that check is case-sensitive. For example, "D:\Work\" becomes
            // "D:\Work\BitBackup\", while "D:\Work" first goes through AppendBS.
            if (!Preferences.PatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.PatchRefPath.EndsWith("\\"))
                    Preferences.PatchRefPath = AppendBS(Preferences.PatchRefPath) + @"BitBackup\";
                else
                    Preferences.PatchRefPath = Preferences.PatchRefPath + @"BitBackup\";
            }

            if (!Preferences.FIBPatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.FIBPatchRefPath.EndsWith("\\"))
                    Preferences.FIBPatchRefPath = AppendBS(Preferences.FIBPatchRefPath) + @"BitBackup\";
                else
                    Preferences.FIBPatchRefPath = Preferences.FIBPatchRefPath + @"BitBackup\";
            }
        }

        /// <summary>
        /// Returns false as soon as a file is found in the folder or in any subfolder at any depth;
        /// empty subfolders do not count. Any exception, such as a missing path or denied access,
        /// is swallowed, and that level reports true.
        /// </summary>
        public static bool DirectoryIsEmpty(string path)
        {
            try
            {
                int fileCount = System.IO.Directory.GetFiles(path).Length;
                if (fileCount > 0)
                {
                    return false;
                }

                string[] dirs = System.IO.Directory.GetDirectories(path);
                foreach (string dir in dirs)
                {
                    if (!DirectoryIsEmpty(dir))
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// Releasing the mouse over this label clears isTopPanelDragged, which ends the top panel
        /// drag.
        /// </summary>
        private void lblbackupsetcolon_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// lblpause.Text holds the state, "Pause", "Resume" or "Close". The check reads the label
        /// because btnPause may show a caption taken from the language file. Pausing sets
        /// Filters.PAUSE_RESTORE and resuming clears it.
        /// </summary>
        private void btnPause_Click(object sender, EventArgs e)
        {
            if (lblpause.Text == "Pause")
            {
                lblpause.Text = "Resume";

                if (bLoadCustom)
                    btnPause.Text = getcultureText(langfile, "GarleVik", "RP_btnResume", "Resume");
                else
                    btnPause.Text = "Resume";

                Filters.PAUSE_RESTORE = true;

                sw.Stop();
            }
            else if (lblpause.Text == "Resume")
            {
                lblpause.Text = "Pause";
                if (bLoadCustom)
                    btnPause.Text = getcultureText(langfile, "GarleVik", "RP_btnPause", "Pause");
                else
                    btnPause.Text = "Pause";
                Filters.PAUSE_RESTORE = false;

                sw.Start();
            }
            else if (lblpause.Text == "Close")
            {
                try
                {
                    try
                    {
                        // The rExch2010 runspace is closed before any process is ended, and errors
                        // from that step are ignored.
                        if(rExch2010 !=null)
                        {
                            rExch2010.Close_RunSpace();
                        }
                    }
                    catch(Exception)
                    {}

                    // This ends every process named GarleVik, and that can include this one.
                    Process[] procs = Process.GetProcessesByName("GarleVik");
                    foreach (Process proc in procs)
                    {
                        if (proc.ProcessName == "GarleVik")
                        {
                            proc.Kill();
                        }
                    }
                    procs = null;

                    Application.ExitThread();
                    Environment.Exit(0);
                    Environment.Exit(Environment.ExitCode);
                    Application.Exit();
                    Close();
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Returns days, hours, minutes and seconds, each at least two digits, joined by colons.
        /// For example, 1 day 2 h 3 min 4 s gives "01:02:03:04". The result is an empty string only
        /// if formatting throws.
        /// </summary>
        private string Format_Time(TimeSpan t)
        {
            string sOut = "";
            try
            {
                sOut = string.Format("{0:D2}:{1:D2}{2:D2}{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
                sOut = string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
            }
            catch { }
            return sOut;
        }

        /// <summary>
        /// Posts the refresh to the UI thread with BeginInvoke and returns at once. Each part sits
        /// in its own try, so a failure on one control does not stop the others.
        /// </summary>
        private void Update_Progress()
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    Manager.WriteLog("=> Update_Progress()", 4);
                    try
                    {
                        // The selected text is rewritten only when the formatted file count
                        // differs from sSelectedInfo, so a change in bytes alone with the same
                        // count is not shown.
                        if (sSelectedInfo != ToFormattedThousands(Counters.Files_Selected.ToString()))
                        {
                            sSelectedInfo = ToFormattedThousands(Counters.Files_Selected.ToString());
                            cpSelected.Text = ToFormattedThousands(Counters.Files_Selected.ToString()) + Environment.NewLine +
                                SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected));
                        }
                    }
                    catch { }

                    try
                    {
                        // The RES_ counters are added to the regular ones, both for the file count
                        // and for the bytes.
                        cpRestored.Text = ToFormattedThousands((Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count).ToString()) + Environment.NewLine +
                            SizeSuffix(Convert.ToInt64(Counters.Bytes_Restored + Counters.RES_Bytes_Restored));

                        Application.DoEvents();
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString());
                    }

                    try
                    {
                        // This is skipped when no files are selected, which avoids dividing by
                        // zero, and while bFetchingItemsFromDB is set. Each done file is worth 100
                        // / Files_Selected: with 400 selected and 150 done, 0.25 × 150 = 37.5,
                        // which Convert.ToInt32 rounds to the even value 38.
                        if (Counters.Files_Selected > 0 && !bFetchingItemsFromDB)
                        {
                            float progressValue = 100f / Counters.Files_Selected;

                            cpRestored.Value = Convert.ToInt32(progressValue * (Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count));

                            Application.DoEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString());
                    }

                    try
                    {
                        // The not-restored link shows only when RETRY_FAILED_ROUTINE is on and at
                        // least one error was counted.
                        if (Counters.RETRY_FAILED_ROUTINE)
                        {
                            if (Counters.Restore_Error_Count > 0)
                            {
                                lnkNotRestored.Text = ML_NOT_RESTORED + " : " + Counters.Restore_Error_Count.ToString();
                                lnkNotRestored.Visible = true;

                            }
                            else
                                lnkNotRestored.Visible = false;
                        }
                        else
                            lnkNotRestored.Visible = false;
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString());
                    }
                }));
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Flags catalog rows for a restore-all, then counts every flagged row and puts the totals
        /// into Counters, on screen and into the resume INI file. Access marks rows with -1 in one
        /// statement, while SQL Server marks rows with 1 in repeated batches.
        /// Filters.RestoreAll_Filters is rewritten in place, so it keeps the added conditions after
        /// the call.
        /// </summary>
        public void UpdateDB_For_RestoreAll()
        {
            string sQuery = "";
            string sStatus = "";

            try
            {
                Manager.WriteLog("CALLING UpdateDB_For_RestoreAll()...");

                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    Shrink_DB();
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG2", "Updating Database, Please wait") + "...");
                else
                    AddStatus("Updating Database, Please wait...");
                Application.DoEvents();

                int intTemp = 0;

                // A non-empty filter gets a Status = 2 condition in front, on alias FCL (FCLatest)
                // for Access and C (CATALOG) for SQL Server. The plugin condition is then joined
                // with AND, or opens the WHERE clause when the text has none yet.
                if (!string.IsNullOrEmpty(Filters.RestoreAll_Filters.Trim()))
                {
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        Filters.RestoreAll_Filters = " WHERE FCL.[Status] = 2 AND " + Filters.RestoreAll_Filters;
                    else
                        Filters.RestoreAll_Filters = " WHERE C.[Status] = 2 AND " + Filters.RestoreAll_Filters;
                }

                if (Filters.RestoreAll_Filters.Contains("WHERE"))
                    Filters.RestoreAll_Filters = Filters.RestoreAll_Filters + "  AND ((PlugIn IS NULL) OR (PlugIn = '')) ";
                else
                    Filters.RestoreAll_Filters = Filters.RestoreAll_Filters + "  WHERE ((PlugIn IS NULL) OR (PlugIn = '')) ";

                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");

                // The Access statement flags the CATALOG rows whose IDs FCLatest returns under the
                // filter, and it runs once with no batching.
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    sQuery = "UPDATE [CATALOG] C SET C.[RESTORE] = -1 WHERE C.[ID] IN " +
                            " (SELECT FCL.[ID] FROM FCLatest FCL " + Filters.RestoreAll_Filters + ")";
                }
                else
                {
                    // For each filename only the highest ID is flagged, at most 500,000 per
                    // statement, and only IDs above the largest ID already flagged with 1. Each
                    // pass raises that threshold, so running the statement again moves on through
                    // the remaining IDs.
                    string sAFilter = "";
                    if (Filters.RestoreAll_Filters.ToLower().Contains("where"))
                        sAFilter = " AND [ID] > (SELECT IsNull(MAX([ID]), 0) FROM [Catalog] WHERE [Restore] = 1)";
                    else
                        sAFilter = " WHERE [ID] > (SELECT IsNull(MAX([ID]), 0) FROM [Catalog] WHERE [Restore] = 1)";

                    sQuery = "UPDATE [CATALOG] SET [RESTORE] = 1 WHERE [ID] IN " +
                            " (SELECT TOP 500000 MAX([ID]) AS [ID] FROM [CATALOG] C " + Filters.RestoreAll_Filters + sAFilter +
                            " GROUP BY C.[Filename] ORDER BY [ID]) ";
                }

                Manager.WriteLog("QUERY(Update) - " + sQuery);
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    intTemp = set_Data(sQuery);
                else
                {
                    // SQL Server is not doing a good update in a single shot. So go for loop until everything is updated
                    intTemp = 1;
                    // The loop repeats while set_Data returns a positive value. If that value is
                    // the number of rows updated, 1,200,000 qualifying names take passes of
                    // 500,000, 500,000 and 200,000, and a fourth pass returning 0 ends it.
                    do
                    {
                        Manager.WriteLog("QUERY(Update) - " + sQuery);
                        intTemp = set_Data(sQuery);
                        Manager.WriteLog("Status(Update) - " + intTemp);
                    } while (intTemp > 0);
                }
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");

                // Update multi-tenant
                try
                {
                    // The SETNAMES update runs only for a positive Manager.SetNameID, and then
                    // only on that row.
                    sQuery = "UPDATE SETNAMES SET [RSTATUS] = 1";
                    if (Manager.SetNameID > 0)
                    {
                        sQuery = "UPDATE SETNAMES SET [RSTATUS] = 1 WHERE [ID] = " + Manager.SetNameID;
                        intTemp = set_Data(sQuery);
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(UpdateDB_For_RestoreAll) - " + ex.Message.ToString(), 0);
                }

                try
                {
                    // Both flag values, 1 and -1, are counted. An empty text, as from a DBNull
                    // sum, leaves the earlier counter value in place.
                    sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog] " +
                                " WHERE (([Restore] = 1) OR ([Restore] = -1))";

                    Manager.WriteLog("sQuery - " + sQuery);
                    DataTable dt = get_Data(sQuery);
                    if (dt != null)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            sStatus = Convert.ToString(dt.Rows[0]["Files"]);
                            if (!string.IsNullOrEmpty(sStatus))
                            {
                                Counters.Files_Selected = Convert.ToInt64(sStatus);
                            }

                            sStatus = Convert.ToString(dt.Rows[0]["Bytes"]);
                            if (!string.IsNullOrEmpty(sStatus))
                            {
                                Counters.Bytes_Selected = Convert.ToInt64(sStatus);
                            }

                            Manager.WriteLog("Files - (" + Counters.Files_Selected + ", " + Manager.FileSize(Counters.Bytes_Selected) + ")");

                            // Restore_All_DB_Update_Done is set inside the posted action. It turns
                            // true only once the UI thread runs that action, which may be after
                            // this method has returned.
                            this.BeginInvoke(new Action(() =>
                            {
                                cpSelected.Text = ToFormattedThousands(Counters.Files_Selected.ToString()) + Environment.NewLine +
                                                SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected));

                                Filters.Restore_All_DB_Update_Done = true;
                            }));

                            this.Refresh();

                            Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, 1);
                            Manager.WriteLog("Bytes_Selected - " + SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected)), 1);

                            IniFile myIni = new IniFile(Filters.ResumeRestore_INI);
                            myIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "FilesSelected", Counters.Files_Selected.ToString());
                            myIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "BytesSelected", Counters.Bytes_Selected.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(UpdateDB_For_RestoreAll) - " + ex.Message.ToString(), 0);
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(UpdateDB_For_RestoreAll) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
