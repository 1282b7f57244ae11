/*
 * Supplies the DeleteProgress form's helpers for running database queries, clearing temp folders,
 * connecting to the remote server and reacting to its transfer events. It also holds handlers that
 * let the window be dragged by its header labels and that write a report of failed deletions. The
 * query helpers choose the OleDb or SqlClient path from DBConn.DB_Type and log failures instead of
 * throwing, so callers see only a return value. The transfer callbacks share form fields such as
 * objTransfer, bData, strFileDownloadName, lngDDownSize_Old and sFtpError. The drag handlers share
 * isTopPanelDragged and offset, which a mouse-down must set before a mouse-move uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography;
using Dart.PowerTCP.Ftp;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using VelreVel;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Data.OleDb;
using Xceed.Zip;
using Microsoft.VisualBasic;
using System.Security;

using DartFtp;

namespace FenneFen
{
    public partial class DeleteProgress : Form
    {
        #region Methods

        /// <summary>
        /// Format_Time - To Format a TimeSpan as dd:hh:mm:ss
        /// </summary>
        /// <param name="t"></param>
        private string Format_Time(TimeSpan t)
        {
            string str = "";
            try
            {
                // D2 pads each part to at least two digits, so 1 day 2 h 3 min 4 s gives
                // "01:02:03:04". It never truncates, so 123 days gives "123:..." and the first
                // field grows. Milliseconds are dropped, and an empty string is returned if
                // formatting throws.
                str = string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
            }
            catch
            {
            }
            return str;
        }

        /// <summary>
        /// Applies one-shot overrides from Settings.ini in the startup folder, reading keys
        /// LogLevel, DLog and SInterval from section Restore. Nothing happens when the file is
        /// absent. The file is deleted only at the end. If an earlier step throws, for example
        /// Convert.ToInt32 on a non-numeric LogLevel, the catch logs it, the delete is skipped and
        /// the file stays for the next call.
        /// </summary>
        private void get_Dynamic_Inputs()
        {
            string sData = "";
            try
            {
                string sReg = System.IO.Path.Combine(Application.StartupPath, "Settings.ini");

                if (System.IO.File.Exists(sReg))
                {
                    Manager.WriteLog("Settings.ini Exist.", 3);
                    // Counters are reset and logged only when the file exists, and before any
                    // setting is read from it.
                    Reset_Counters(0);
                    Log_Counters_Info();
                    // GetIniFileString is given "" as its default, so IsNullOrEmpty is the test
                    // for a missing key, and a missing key leaves Manager.LogLevel unchanged.
                    sData = GetIniFileString(sReg, "Restore", "LogLevel", "");
                    if(!string.IsNullOrEmpty(sData))
                        Manager.LogLevel = Convert.ToInt32(sData);

                    sData = GetIniFileString(sReg, "Restore", "DLog", "");
                    if (!string.IsNullOrEmpty(sData))
                    {
                        // Only "true" or "false", compared after trimming and lowercasing, change
                        // DLog. Any other text, such as "yes", leaves it as it was.
                        if (sData.Trim().ToLower() == "true")
                            Manager.DLog =true;
                        else if(sData.Trim().ToLower() == "false")
                            Manager.DLog = false;
                    }

                    sData = GetIniFileString(sReg, "Restore", "SInterval", "");
                    if (!string.IsNullOrEmpty(sData))
                    {
                        // This sets the shared Filters.STALL_CHECK_INTERVAL, so the value affects
                        // every user of Filters, not just this form.
                        Filters.STALL_CHECK_INTERVAL = Convert.ToInt32(sData);
                        Manager.WriteLog("SInterval - " + Filters.STALL_CHECK_INTERVAL, 3);
                    }

                    Manager.WriteLog("DLog     - " + Manager.DLog.ToString(), 0);
                    Manager.WriteLog("LogLevel - " + Manager.LogLevel, 0);
                    Manager.WriteLog("DELETING : " + sReg);
                    // Deleting the file after a full read makes these overrides single-use.
                    System.IO.File.Delete(sReg);
                }
            }
            catch(Exception ex)
            {
                Manager.WriteLog("Excp(get_Dynamic_Inputs) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Clears the working folders under Preferences.TempPath. Only Split is removed as a folder
        /// together with everything in it. FullImageBackup, Cache, LongPaths and the temp root lose
        /// only the files directly inside them, so their subfolders remain. An empty TempPath or a
        /// missing folder does nothing, and any exception is swallowed.
        /// </summary>
        private void Clear_Temp_Folders(bool bDeleteAll = false)
        {
            try
            {
                Manager.WriteLog("CALLING Clear_Temp_Folders()...");
                string sPath = Preferences.TempPath;
                if (!string.IsNullOrEmpty(sPath))
                {
                    if (Delimon.Win32.IO.Directory.Exists(sPath))
                    {
                        Delete_Files_From_Directory(AppendBS(sPath) + "Split", true);
                        Delete_Files_From_Directory(AppendBS(sPath) + "FullImageBackup", false);
                        Delete_Files_From_Directory(AppendBS(sPath) + "Cache", false);

                        // The root is cleared after the three subfolders. Only its top-level files
                        // go, so FullImageBackup, Cache and LongPaths are left in place as empty
                        // folders.
                        Delete_Files_From_Directory(sPath, false);
                        Delete_Files_From_Directory(AppendBS(sPath) + "LongPaths", false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes each file directly inside sDirPath. When bDelDir is true, it then removes the
        /// folder itself with the recursive Directory.Delete, which also takes any subfolders and
        /// files still there. A missing folder is a no-op.
        /// </summary>
        private void Delete_Files_From_Directory(string sDirPath, bool bDelDir)
        {
            try
            {
                if (Delimon.Win32.IO.Directory.Exists(sDirPath))
                {
                    Manager.WriteLog("DELETING files from folder : " + sDirPath);
                    string[] sFiles = Delimon.Win32.IO.Directory.GetFiles(sDirPath);
                    foreach (string sFile in sFiles)
                    {
                        // Each file has its own try, so a locked or read-only file is skipped and
                        // the loop moves on to the next one.
                        try
                        {
                            Manager.WriteLog("DELETING(DFF) - " + sFile);
                            Delimon.Win32.IO.File.Delete(sFile);
                        }
                        catch
                        {
                        }
                    }
                }
                // The folder removal runs whether or not the file deletions above succeeded. If
                // the recursive delete fails, the outer catch absorbs it.
                if (bDelDir)
                {
                    if (Delimon.Win32.IO.Directory.Exists(sDirPath))
                        Delimon.Win32.IO.Directory.Delete(sDirPath, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the folder tree depth first. Every subfolder is passed to DeleteDirectory before
        /// the non-recursive Directory.Delete(path) is called on its parent, so folders are handled
        /// bottom-up. No files are deleted here. Each level has its own catch, so a failure in one
        /// subfolder is not logged and the walk carries on with its siblings and then the parent.
        /// </summary>
        private void DeleteDirectory(string path)
        {
            try
            {
                if (Delimon.Win32.IO.Directory.Exists(path))
                {
                    foreach (string directory in Delimon.Win32.IO.Directory.GetDirectories(path))
                    {
                        DeleteDirectory(directory);
                    }
                    Manager.WriteLog("DELETING : " + path);
                    Delimon.Win32.IO.Directory.Delete(path);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Shows the item being worked on in lblProgress. Null, empty or whitespace-only input
        /// hides lblWorkInProgress and clears the text. Text longer than 100 characters is cut to
        /// its first 100 and followed by " ...", so a 130-character path shows as 104 characters.
        /// Text of exactly 100 characters is shown unchanged.
        /// </summary>
        void show_Filename_InProgress(string sFileInProgress)
        {
            try
            {
                // The label is made visible first and hidden again only in the two blank cases
                // below.
                lblWorkInProgress.Visible = true;
                if (sFileInProgress == null)
                {
                    lblWorkInProgress.Visible = false;
                    lblProgress.Text = "";
                }
                else if (string.IsNullOrEmpty(sFileInProgress.Trim()))
                {
                    lblWorkInProgress.Visible = false;
                    lblProgress.Text = "";
                }
                else if (sFileInProgress.Length > 100)
                {
                    lblProgress.Text = sFileInProgress.Substring(0, 100) + " ...";
                }
                else
                    lblProgress.Text = sFileInProgress;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Makes sure sDestPath exists and reports whether it does afterwards. A missing path is
        /// rebuilt one backslash-separated segment at a time, creating each absent level. For
        /// example, "C:\Data\Restore" yields the checks "C:\", "C:\Data\" and "C:\Data\Restore\".
        /// If creation throws, the error is logged at level 0 and false is returned.
        /// </summary>
        private bool check_Directory_Exist(string sDestPath)
        {
            bool bRetVal = false;
            try
            {
                Manager.WriteLog("Calling check_Directory_Exist() - " + sDestPath);
                if (!Delimon.Win32.IO.Directory.Exists(sDestPath))
                {
                    string sPath = "";
                    foreach (string sFolder in sDestPath.Split('\\'))
                    {
                        sPath = sPath + sFolder + @"\";
                        if (!Delimon.Win32.IO.Directory.Exists(sPath))
                            Delimon.Win32.IO.Directory.CreateDirectory(sPath);
                    }
                }
                // The folder is checked again rather than assumed, so the result reflects its
                // actual state after the creation attempts.
                if (Delimon.Win32.IO.Directory.Exists(sDestPath))
                    bRetVal = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(check_Directory_Exist) - " + ex.Message.ToString(), 0);
            }
            return bRetVal;
        }

        /// <summary>
        /// Runs an action query and returns 1 when ExecuteNonQuery reported anything other than 0,
        /// else 0. ExecuteNonQuery gives -1 for statements without a row count, so -1 and 5 both
        /// become 1, while 0 rows affected stays 0. Errors are logged at level 0 and give 0. An
        /// empty query returns 0 at once and skips DoEvents.
        /// </summary>
        private int set_Data(string sQuery)
        {
            int iRetVal = 0;
            try
            {
                Manager.WriteLog("Calling set_Data()DeleteProgress() QUERY - " + sQuery, 3);
                if (string.IsNullOrEmpty(sQuery))
                    return 0;

                SqlConnection conn;
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)        //Acess
                {
                    // Counts the retries made for the Access lock error tested below.
                    int iACount = 0;
                    try
                    {
                        while (true)
                        {
                            // lock(this) stops two threads that lock this same form from running
                            // Access commands at the same time.
                            lock (this)
                            {
                                using (OleDbConnection oleDbConn = new OleDbConnection(DBConn.Conn_String))
                                {
                                    OleDbCommand cmd = new OleDbCommand(sQuery, oleDbConn);
                                    try
                                    {
                                        oleDbConn.Open();
                                        iRetVal = cmd.ExecuteNonQuery();

                                        Manager.WriteLog("Records Affected " + iRetVal.ToString());

                                        oleDbConn.Close();
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // Only this message triggers a retry, and there is no
                                        // pause between tries. Trace: the first failure sets
                                        // iACount to 1 and the second to 2. The third failure
                                        // finds 2 < 2 false and is logged, so at most three
                                        // attempts run.
                                        if (ex.Message.ToString().Contains("prevents it from being opened or locked"))
                                        {
                                            if (iACount < 2)
                                            {
                                                iACount++;
                                                // continue leaves the using and lock blocks, so the
                                                // finally below disposes this command and
                                                // connection, and the next pass opens a new
                                                // connection.
                                                continue;
                                            }
                                        }

                                        Manager.WriteLog("Excp(set_Data-1)  - sQuery: " + sQuery.ToString(), 0);
                                        Manager.WriteLog("Excp(set_Data-1) - " + ex.Message.ToString(), 0);
                                    }
                                    finally
                                    {
                                        cmd.Dispose();
                                        oleDbConn.Dispose();
                                    }
                                }
                                // Reached after a success or after a logged failure, and ends the
                                // loop.
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data)  - sQuery: " + sQuery.ToString(), 0);
                        Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    try
                    {
                        using (conn = new SqlConnection(DBConn.Conn_String))
                        {
                            SqlCommand cmd = new SqlCommand(sQuery, conn);
                            // A CommandTimeout of 0 lets SqlClient wait without limit, so a long
                            // statement never times out but holds this thread until it finishes.
                            cmd.CommandTimeout = 0;
                            try
                            {
                                conn.Open();
                                //Execute the query
                                iRetVal = cmd.ExecuteNonQuery();

                                Manager.WriteLog("Records Affected " + iRetVal.ToString());

                                conn.Close();
                            }
                            catch (System.Exception ex)
                            {
                                Manager.WriteLog("Excp(set_Data()DeleteProgress()3)  - sQuery: " + sQuery.ToString(), 0);
                                Manager.WriteLog("Excp(set_Data()DeleteProgress()3) - " + ex.Message.ToString(), 0);
                            }
                            finally
                            {
                                cmd.Dispose();
                                conn.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data()DeleteProgress()4) - sQuery: " + sQuery.ToString(), 0);
                        Manager.WriteLog("Excp(set_Data()DeleteProgress()4) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(set_Data()DeleteProgress()5) - sQuery: " + sQuery.ToString(), 0);
                Manager.WriteLog("Excp(set_Data()DeleteProgress()5) - " + ex.Message.ToString(), 0);
            }
            // Lets pending window messages be processed after each query so the form can repaint
            // between calls.
            Application.DoEvents();

            if (iRetVal != 0)
                iRetVal = 1;
            else
                iRetVal = 0;

            return iRetVal;
        }

        /// <summary>
        /// Deletes the row whose ID equals lngCatID from the table named by CurrentDBName and
        /// CurrentDBTableName, written in database.dbo.table form. Unlike set_Data, it keeps the
        /// raw row count: 3 rows deleted returns 3 and none returns 0, and only -1 is changed to 1.
        /// Its Access branch makes no retry. Errors are logged at level 0 rather than thrown.
        /// </summary>
        private int set_Data_TempDB(Int64 lngCatID)
        {
            int iRetVal = 0;
            try
            {
                // lngCatID is an Int64, so the WHERE clause always ends in a numeric literal,
                // while the database and table names are inserted as they are.
                string sQuery = "DELETE FROM " + CurrentDBName + ".dbo." + CurrentDBTableName + " WHERE [ID] = " + lngCatID;
                Manager.WriteLog("QUERY(TempDB) - " + sQuery, 3);
                if (string.IsNullOrEmpty(sQuery))
                    return 0;

                SqlConnection conn;
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)        //Acess
                {
                    try
                    {
                        using (OleDbConnection oleDbConn = new OleDbConnection(DBConn.Conn_String))
                        {
                            OleDbCommand cmd = new OleDbCommand(sQuery, oleDbConn);
                            try
                            {
                                oleDbConn.Open();
                                iRetVal = cmd.ExecuteNonQuery();

                                Manager.WriteLog("Records Affected " + iRetVal.ToString());

                                oleDbConn.Close();
                            }
                            finally
                            {
                                cmd.Dispose();
                                oleDbConn.Dispose();
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data_TempDB) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    try
                    {
                        using (conn = new SqlConnection(DBConn.Conn_String))
                        {
                            SqlCommand cmd = new SqlCommand(sQuery, conn);
                            cmd.CommandTimeout = 0;
                            try
                            {
                                conn.Open();
                                //Execute the query
                                iRetVal = cmd.ExecuteNonQuery();

                                Manager.WriteLog("Records Affected " + iRetVal.ToString());

                                conn.Close();
                            }
                            finally
                            {
                                cmd.Dispose();
                                conn.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(set_Data_TempDB) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(set_Data_TempDB) - " + ex.Message.ToString(), 0);
            }
            Application.DoEvents();

            if (iRetVal == -1)
                iRetVal = 1;

            return iRetVal;
        }

        /// <summary>
        /// Runs a select query and returns the first table that Fill produced. It returns null for
        /// an empty query or when no table was filled. Messages containing "System resource
        /// exceeded" cause a 3-second sleep, and those containing "Unspecified error" a 2-second
        /// sleep, each logged at level 3. The query is not rerun, so the caller sees null unless
        /// Fill had already added a table.
        /// </summary>
        DataTable get_Data(string sQuery)
        {
            Manager.WriteLog("CALLING get_Data()...");
            DataSet dtTemp = new DataSet();
            try
            {
                Manager.WriteLog("QUERY - " + sQuery);
                if (string.IsNullOrEmpty(sQuery))
                    return null;

                SqlConnection conn;
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)        //Acess
                {
                    try
                    {
                        using (OleDbConnection oleDbConn = new OleDbConnection(DBConn.Conn_String))
                        {
                            OleDbCommand oleDbCmd = new OleDbCommand(sQuery, oleDbConn);
                            // Because the connection is opened before Fill, the adapter leaves it
                            // open, and it is closed explicitly right after.
                            oleDbConn.Open();
                            OleDbDataAdapter oleDbDa = new OleDbDataAdapter();
                            oleDbDa.SelectCommand = oleDbCmd;

                            oleDbDa.Fill(dtTemp);
                            oleDbConn.Close();
                            oleDbDa = null;
                            oleDbCmd = null;
                        }
                    }
                    catch(Exception ex)
                    {
                        if (ex.Message.ToString().Contains("System resource exceeded"))
                        {
                            Manager.WriteLog("SRE(get_Data) - ", 3);
                            // The sleep blocks the calling thread and delays this method's return
                            // by three seconds.
                            Thread.Sleep(3000);
                        }
                        else if (ex.Message.ToString().Contains("Unspecified error"))
                        {
                            Manager.WriteLog("UE(get_Data) - ", 3);
                            Thread.Sleep(2000);
                        }
                        else
                            Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    try
                    {
                        using (conn = new SqlConnection(DBConn.Conn_String))
                        {
                            SqlCommand cmd = new SqlCommand(sQuery, conn);
                            // As in set_Data, 0 removes the command timeout.
                            cmd.CommandTimeout = 0;
                            conn.Open();
                            SqlDataAdapter da = new SqlDataAdapter();
                            da.SelectCommand = cmd;

                            da.Fill(dtTemp);
                            conn.Close();
                            da = null;
                            cmd = null;
                        }
                    }
                    catch(Exception ex)
                    {
                        if (ex.Message.ToString().Contains("System resource exceeded"))
                        {
                            Manager.WriteLog("SRE(get_Data) - ", 3);
                            Thread.Sleep(3000);
                        }
                        else if (ex.Message.ToString().Contains("Unspecified error"))
                        {
                            Manager.WriteLog("UE(get_Data) - ", 3);
                            Thread.Sleep(2000);
                        }
                        else
                            Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch(Exception ex)
            {
                Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
            }

            // A filled DataSet holds one table per result set. Only the first is returned and any
            // others are dropped.
            if (dtTemp != null && dtTemp.Tables.Count > 0)
            {
                return dtTemp.Tables[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Configures objTransfer for a restore session from Preferences and registry flags, then
        /// calls ConnectHSFTP and returns objTransfer.ST_ServerStatus. Every property is assigned
        /// before ConnectHSFTP runs. If anything throws, the error is logged and "" is returned, so
        /// callers must treat an empty string as a failed connection.
        /// </summary>
        private string ConnectToServer()
        {
            string sRetVal = "";
            try
            {
                Manager.WriteLog("Connecting to Server...", 1);
                // With bLoadCustom set, the status text comes from langfile through
                // getcultureText, with the English text passed as its last argument.
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                else
                    AddStatus("Connecting to server...");

                objTransfer.IsRestore = true;

                objTransfer.strNpLog = "True";

                // This true is overwritten further down by the registry Trace value, so the
                // registry decides the final setting.
                objTransfer.ST_EnableTrace = true;
                objTransfer.BackupLogPath = Manager.LogFile;
                objTransfer.ST_LOGFolder = System.Windows.Forms.Application.StartupPath;
                objTransfer.Version = "14.00.000";
                objTransfer.serverURL = Preferences.ServerURL;
                objTransfer.ServerPort = Preferences.FTPPort;

                objTransfer.Username = Preferences.FTPLogin;
                objTransfer.Password = Preferences.FTPPassword;
                objTransfer.AccountGroup = Preferences.Authentication;
                objTransfer.bOverrideHS = true;

                // Passive mode stays off unless the registry value UsePassive is "true" in any
                // letter case. A missing value reads as the default "False".
                objTransfer.bUsePassive = false;
                string sData = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "UsePassive", "False");
                if (!string.IsNullOrEmpty(sData))
                {
                    if (sData.ToLower() == "true")
                        objTransfer.bUsePassive = true;
                }

                sData = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Trace", "False");
                bool bTrace = false;
                if (!string.IsNullOrEmpty(sData))
                {
                    if (sData.ToLower() == "true")
                        bTrace = true;
                }

                // Trace follows the same rule as UsePassive: only "true", in any case, enables it.
                objTransfer.ST_EnableTrace = bTrace;
                objTransfer.ST_LogSize = RKey.LOG_SIZE;

                objTransfer.Throttle = 8388608;
                objTransfer.ConnectHSFTP();

                Manager.WriteLog("ST_ServerStatus - " + objTransfer.ST_ServerStatus);
                sRetVal = objTransfer.ST_ServerStatus;
            }
            catch(Exception ex)
            {
                Manager.WriteLog("Excp(ConnectToServer) - " + ex.Message.ToString(), 0);
            }
            return sRetVal;
        }

        /// <summary>
        /// Handles the end of an asynchronous get. On success, e.State carries the local file name,
        /// which is opened for append. The downloaded bytes go in through the shared bData buffer
        /// in one Read and one Write of e.Stream.Length bytes, so bData must be at least that long;
        /// otherwise the exception is caught and only a generic message is logged.
        /// </summary>
        private void ftpClient_EndGet(object sender, FileEventArgs e)
        {
            if (e.Exception == null)
            {
                try
                {
                    strFileDownloadName = (string)e.State;
                    if (OpenStreamExistingInputFile(ref fDownloadStream, ref strFileDownloadName))
                    {
                        e.Stream.Read(bData, 0, System.Convert.ToInt32(e.Stream.Length));
                        fDownloadStream.Write(bData, 0, System.Convert.ToInt32(e.Stream.Length));
                        fDownloadStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("=> Excp in writing to file", 0);
                }
            }
            else
            {
                // When the transfer reports an exception, nothing is written to disk and only the
                // message is logged at level 0.
                Manager.WriteLog("=> Excp in deleting file, File: " + strFileDownloadName + ", Error: " + e.Exception.Message, 0);
            }
        }
        /// <summary>
        /// Opens FileName with FileMode.Append, which creates the file if it is missing and places
        /// writes after any existing content, so repeated gets to one name add to the same file.
        /// The stream is handed back through the ref parameter, and the caller closes it. On
        /// failure, the error is logged, false is returned and CurrentFile keeps its previous
        /// value.
        /// </summary>
        private bool OpenStreamExistingInputFile(ref System.IO.FileStream CurrentFile, ref string FileName)
        {
            bool result = false;
            try
            {
                CurrentFile = new System.IO.FileStream(FileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                result = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("=> Excp in opening local file, File: " + FileName + ", Error: " + ex.Message, 0);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// To handle Ftp Progress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ftpClient_Progress(Object sender, FtpProgressEventArgs e)
        {
            try
            {
                // Only sending or receiving events count as progress. Any other status is written
                // to the log and does not touch the status line.
                if (e.Status == FtpFileStatus.Sending || e.Status == FtpFileStatus.Receiving)
                {
                    // lngDDownSize_Old holds the last count handled, so repeated events with the
                    // same count add no log line or status. For counts 4096, 4096 and 8192, the
                    // status is updated twice.
                    if (!(lngDDownSize_Old == Convert.ToInt64(e.Count)))
                    {
                        Manager.WriteLog("=> DELETING => (" + Convert.ToInt64(e.Count) + ", " + lngDPrepSize + ")");
                        // Once bRestoreCompleed is set, the count is still logged but the status
                        // line is left alone.
                        if(!bRestoreCompleed)
                        {
                            AddStatus("Deleting(" + SizeSuffix(Convert.ToInt64(e.Count)) + "/" + SizeSuffix(Convert.ToInt64(lngDPrepSize)) + ")");
                        }

                        lngDDownSize_Old = Convert.ToInt64(e.Count);
                    }
                }
                else
                    Manager.WriteLog("=> FtpFileStatus => " + e.Status.ToString());
            }
            catch
            {
            }
        }
        private void ftpClient_Trace(Object sender, SegmentEventArgs e)
        {
        }
        /// <summary>
        /// ftp_Error - Error handler for HS Ftp
        /// </summary>
        /// <param name="errConst"></param>
        /// <param name="Description"></param>
        public void ftp_Error(ErrorConstants errConst, string Description)
        {
            try
            {
                // Turns an error code into the text held in sFtpError and logs it at level 0. Each
                // listed code maps to a fixed text, and some codes share the same text. Code 12011
                // sets sFtpError to null, so that code leaves no message.
                if ((int)errConst == 10060)
                {
                    //Error code for connection timed-out
                    sFtpError = "Connection to Server Timed-Out";
                }
                else if ((int)errConst == 12011)
                {
                    sFtpError = null;
                }
                else if ((int)errConst == 10065)
                {
                    sFtpError = "Connection to Server Timed-Out";
                }
                else if ((int)errConst == 11001)
                {
                    sFtpError = "Host Name could not be resolved, often Temporary";
                }
                else if ((int)errConst == 10054)
                {
                    sFtpError = "Connection was dropped externally.";
                }
                else if ((int)errConst == 10061)
                {
                    sFtpError = "Connection to the Host was refused. ";
                }
                else if ((int)errConst == 10053)
                {
                    sFtpError = "Connection aborted due to Timeout or other failure. ";
                }
                else if ((int)errConst == 11004)
                {
                    sFtpError = "Connection was dropped externally.";
                }
                else
                {
                    // Concatenating the enum uses its name, or its number when the value has no
                    // name, followed by Description.
                    sFtpError = errConst+ " " + Description;
                }

                Manager.WriteLog("=> Excp => " + sFtpError, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits each server reply into a three-character code, stored in mFTPReplyCode, and its
        /// text, stored in mFTPReplyString. The text of a 220 reply is kept in welcomMess. For "220
        /// Ready" the code is "220" and the text is the whole reply. A reply shorter than three
        /// characters, or shorter than six when it starts with a carriage return, makes Substring
        /// throw, and nothing here catches it.
        /// </summary>
        public void ftp_Progress(CommandConstants Ftpcmd, StatusConstants Status, String Reply, Int32 Count, Int32 Size)
        {
            if (Reply != null)
            {
                // A reply starting with a carriage return has its first three characters skipped
                // for both the code and the text.
                if (Reply.StartsWith("\r") == true)
                {
                    mFTPReplyCode = Reply.Substring(3, 3);
                    mFTPReplyString = Reply.Substring(3, Reply.Length - 3);
                }
                else
                {
                    mFTPReplyCode = Reply.Substring(0, 3);
                    mFTPReplyString = Reply;
                }
                if (mFTPReplyCode == "220")
                    welcomMess = mFTPReplyString;
            }
            // Only Get commands log the running count.
            if (Ftpcmd == CommandConstants.Get)
            {
                Manager.WriteLog("=> ftp_Progress => " + Count.ToString());
            }
        }
       
        #endregion Methods

        #region UI Controls Event Handlers

        /// <summary>
        /// Releasing the button over this label ends any drag in progress.
        /// </summary>
        private void lblbackupsetcolon_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        private void btnPause_MouseEnter(object sender, EventArgs e)
        {
            // Hovering gives the pause button the coloured background and white text; MouseLeave
            // swaps them back.
            btnPause.BackColor = colors.BACK_COLOR_RGB; btnPause.Font = colors.FONT_LABEL; btnPause.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnPause_MouseLeave(object sender, EventArgs e)
        {
            btnPause.BackColor = colors.BACK_COLOR_WHITE; btnPause.ForeColor = colors.FORE_COLOR_RGB; btnPause.Font = colors.FONT_LABEL;
        }

        /// <summary>
        /// Starts dragging the form by this label. offset is the form's location minus the
        /// pointer's screen position, so adding it back in MouseMove keeps the form in step with
        /// the pointer. Example: form at (200,100) and pointer at (250,110) give offset (-50,-10),
        /// and a later pointer position of (300,150) moves the form to (250,140). Any button other
        /// than the left one cancels the drag.
        /// </summary>
        private void lblBackupSet_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));

                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        /// <summary>
        /// The form moves only while the shared drag flag is set. The pointer is converted with
        /// pnltopPanel.PointToScreen and shifted by the stored offset.
        /// </summary>
        private void lblBackupSet_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        private void lblBackupSet_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// Same release rule as the other header labels: the shared flag is cleared.
        /// </summary>
        private void lblbackupsetcolon_MouseUp_1(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// Uses the same isTopPanelDragged and offset as the lblBackupSet handlers, so all header
        /// labels share a single drag state.
        /// </summary>
        private void lblbackupsetcolon_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        /// <summary>
        /// Same start-of-drag step as lblBackupSet_MouseDown, recording offset from this label's
        /// mouse-down.
        /// </summary>
        private void lblbackupsetcolon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));

                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        private void lblBLocation_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// Moves the form only while a drag started on one of the header labels is active.
        /// </summary>
        private void lblBLocation_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        /// <summary>
        /// Starts a drag the same way as the other header labels; a right or middle click clears
        /// the flag instead.
        /// </summary>
        private void lblBLocation_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));

                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        private void lblBackupSetName_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        private void lblBackupSetName_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        /// <summary>
        /// Records the offset for drags begun on the backup set name label.
        /// </summary>
        private void lblBackupSetName_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));

                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        private void lblBLocationcolon_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        private void lblBLocationcolon_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        /// <summary>
        /// Records the offset for drags begun on this colon label.
        /// </summary>
        private void lblBLocationcolon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));

                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        private void lblBackupLocation_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        private void lblBackupLocation_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        /// <summary>
        /// Records the offset for drags begun on the backup location label; MouseMove and MouseUp
        /// above it use the same shared fields.
        /// </summary>
        private void lblBackupLocation_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));

                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        /// <summary>
        /// Rebuilds the failed-deletion report at DeleteFailedlogPath from the cDeleteList items
        /// whose DELETE_FAILED is set, then opens it in Notepad. The report starts with a header
        /// giving the count. Each entry is then numbered from 1, with its size and OrigName, and
        /// followed by a Reason line when Exception is non-empty. A closing rule line ends it.
        /// Nothing is written when no item failed.
        /// </summary>
        private void lnkNotDeleted_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Deleting the old report first means no stale file is left when there are no
                // failures now.
                if (File.Exists(DeleteFailedlogPath))
                    File.Delete(DeleteFailedlogPath);

                Manager.WriteLog("Calling lnkNotDeleted_LinkClicked() - " + Counters.Delete_Error_Count);
                string sPath = DeleteFailedlogPath;

                long lngCount = 0;

                // Keeps only the items marked DELETE_FAILED, in the order they have in
                // cDeleteList.
                List<DeleteList> cList = cDeleteList.FindAll(item => item.DELETE_FAILED).ToList<DeleteList>();

                if (cList != null)
                {
                    if (cList.Count > 0)
                    {
                        WriteFailedLog("-----------DELETE FAILED(" + cList.Count + ")---------------", sPath);
                        foreach (DeleteList cDeleteItem in cList)
                        {
                            lngCount++;

                            WriteFailedLog("(" + lngCount + ") => (" + SizeSuffix(Convert.ToInt64(cDeleteItem.OrigSize)) + ") => " + cDeleteItem.OrigName, sPath);
                            if(!string.IsNullOrEmpty(cDeleteItem.Exception))
                                WriteFailedLog("=> Reason : " + cDeleteItem.Exception, sPath);
                        }
                        WriteFailedLog("---------------------------------------------", sPath);
                    }
                    cList = null;
                }

                // Notepad starts only when Counters.Delete_Error_Count is above zero and the file
                // exists, so whether it opens depends on the counter, not on how many entries were
                // written.
                if (Counters.Delete_Error_Count > 0)
                {
                    if(File.Exists(DeleteFailedlogPath))
                        Process.Start("notepad.exe", DeleteFailedlogPath);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(lnkNotDeleted_LinkClicked) - " + ex.Message.ToString());
            }
        }
        #endregion 

        /// <summary>
        /// Standard form disposal: the components container is disposed only on an explicit Dispose
        /// (disposing true), not from a finalizer, and the base Form then releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
