/*
 * Wraps a Dart PowerTCP FTP client for single-file transfers, connection checks, locating the
 * newest backup catalog on the server, connecting with failover, and creating server folders. The
 * download and delete methods reuse an open session or call ConnectFTP first. They report failure
 * through the shared sync_Errormsg field rather than by throwing. GetServerLatestFolder resets the
 * shared sFTPDirectory to the root. It then either reads a DR.ini descriptor fetched from the
 * server or scans listings for the newest "backup!mdf" file, writing progress and the pick into a
 * local Database.ini under MDBPath. RW_ConnectFTP loops over servers supplied by CurrentServer,
 * waiting between attempts, until one connects, a 530 reply arrives, or the backup status becomes
 * "Cancel".
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Threading;



using Xceed.Compression;
using Xceed.Zip;
using Xceed.FileSystem;


using Dart.PowerTCP.Ftp;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        #region SYNC_TRANSFER

        /// <summary>
        /// Downloads one file from the server folder formed by joining sFTPDirectory and sSubFolder
        /// with AppendFS, saving it to sLocalFileName. Returns true once Get completes and false
        /// when no connection can be made or Get throws. The reason is left in sync_Errormsg, so
        /// callers read that field instead of catching.
        /// </summary>
        public bool TC_DownloadFileinServer(string sSubFolder, string sServerFileName,string sLocalFileName)
        {
            // Cleared first so a message left by an earlier call is not read as this call's
            // failure.
            sync_Errormsg = "";
            // Tracing happens only when strNpLog is "True" or "Trans"; the failure logging in the
            // catch below runs whatever its value.
            if (this.strNpLog == "True" | this.strNpLog == "Trans")
            {
                WriteLogFile("Calling TC_DownloadFileinServer().", 0, 1);
                WriteLogFile("TC_DownloadFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("TC_DownloadFileinServer(). --> sServerFileName : " + sServerFileName, 0, 1);
                WriteLogFile("TC_DownloadFileinServer(). --> sLocalFileName : " + sLocalFileName, 0, 1);
            }
            try
            {
                // An open session is reused; ConnectFTP is tried only when none is open, and its
                // failure becomes a fixed message instead of an exception.
                if (ftpClnt.Connected)
                {
                   // The file name is appended straight onto the AppendFS result, so any separator
                   // between folder and file has to come from AppendFS.
                   ftpClnt.Get(AppendFS(sFTPDirectory, sSubFolder) + sServerFileName, sLocalFileName);
                    return true;
                }
                else if (ConnectFTP())
                {
                    ftpClnt.Get(AppendFS(sFTPDirectory, sSubFolder) + sServerFileName, sLocalFileName);
                    return true;
                }
                else
                {
                    sync_Errormsg = "Unable to connect ftp server.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Not rethrown: the message is stored for the caller and logged together with the
                // arguments.
                string exp = ex.Message;
                sync_Errormsg = exp;
                WriteLogFile("Excp(TC_DownloadFileinServer()). -- Ex : " + exp, 0, 1);
                WriteLogFile("TC_DownloadFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("TC_DownloadFileinServer(). --> sServerFileName : " + sServerFileName, 0, 1);
                WriteLogFile("TC_DownloadFileinServer(). --> sLocalFileName : " + sLocalFileName, 0, 1);
                return false;
            }
        }

        #endregion

        #region Server functions

        /// <summary>
        /// Deletes one file in the folder given by sFTPDirectory and sSubFolder, connecting first
        /// if needed. Returns true only when Delete completes; a connection failure or any
        /// exception gives false, with the text in sync_Errormsg.
        /// </summary>
        public bool TC_DeleteFileinServer(string sSubFolder, string sFileName)
        {
            sync_Errormsg = "";
            if (this.strNpLog == "True" | this.strNpLog == "Trans")
            {
                WriteLogFile("Calling TC_DeleteFileinServer().", 0, 1);
                WriteLogFile("TC_DeleteFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("TC_DeleteFileinServer(). --> sFileName : " + sFileName, 0, 1);
            }
            try
            {
                if (ftpClnt.Connected)
                {
                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    return true;
                }
                else if (ConnectFTP())
                {
                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    return true;
                }
                else
                {
                    sync_Errormsg = "Unable to connect ftp server.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                //If file is not exist on the server, this function is not require to throw error
                if (ex.Message.ToString().Contains("File does not exist"))
                {
                    // A missing file still returns false and sets sync_Errormsg but is kept out of
                    // the log. The match is a substring test on the exception text.
                    string exp = ex.Message;
                    sync_Errormsg = exp;
                }
                else
                {
                    // Every other failure is logged along with the arguments.
                    string exp = ex.Message;
                    sync_Errormsg = exp;
                    WriteLogFile("Excp(TC_DeleteFileinServer()). -- Ex : " + exp, 0, 1);
                    WriteLogFile("TC_DeleteFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                    WriteLogFile("TC_DeleteFileinServer(). --> sFileName : " + sFileName, 0, 1);
                }
                // Both branches return false, so only sync_Errormsg tells a missing file apart
                // from other failures.
                return false;
            }
        }

        #endregion

        #region Server Updated DateTime

        /// <summary>
        /// Reads ftpClnt.Connected and turns any exception raised while reading it into false, so
        /// callers always get a plain yes or no.
        /// </summary>
        public bool IsFTPConnected()
        {
            bool rt = false;
            try
            {
                rt = ftpClnt.Connected;
            }
            catch (Exception ex)
            {
                rt = false;
            }

            return rt;
        }

        /// <summary>
        /// Returns the name of the server folder holding the newest catalog, or null when none is
        /// found or the scan is cancelled. Progress goes to Database.ini, section "Database":
        /// Status moves from Started to Running, then to Completed or Error. LatestTime,
        /// LatestFolder, LatestMDB and FileSize describe the current pick. A DR.ini at the server
        /// root takes precedence, and the listing scan runs only when that file did not arrive
        /// locally.
        /// </summary>
        public string GetServerLatestFolder()
        {
            string strLatestMDB = "";
            Listing sitems = null;
            Listing subitems = null;
            // dtTime holds the newest timestamp accepted so far; starting at MinValue means the
            // first file compared always qualifies.
            DateTime dtTime = DateTime.MinValue;
            DateTime dtDate = DateTime.MinValue;
            string strLatestFolder = null;
            string[] times;
            string strFileDate = null;
            string OutPutFolder = "";
            OutPutFolder = AppendBS(MDBPath) + "Database.ini";

            string strRemoteMDBFileName = "DR.ini";

            if (this.strNpLog == "True" | this.strNpLog == "Trans")
            {
                WriteLogFile("Calling GetServerLatestFolder().", 0, 1);
                WriteLogFile("Searching for latest catalog on Server()...", 0, 1);
            }

            //Create new File
            try
            {
                // The old Database.ini is removed so keys from an earlier run cannot survive; a
                // failed delete is ignored and the file is then overwritten key by key.
                if (File.Exists(OutPutFolder)) File.Delete(OutPutFolder);
            }
            catch { }
            INIFile objOutPut = new INIFile(OutPutFolder);
            objOutPut.IniWriteValue("Database", "Status", "Started");

            // Assigns the shared sFTPDirectory; the root setting persists after return, so later
            // TC_ calls and listings also resolve from the root.
            sFTPDirectory = "/";
            // The boolean result is ignored; whether DR.ini arrived is judged by the local file
            // existing.
            TC_DownloadFileinServer("", strRemoteMDBFileName, AppendBS(MDBPath) + strRemoteMDBFileName);
            if (File.Exists(AppendBS(MDBPath) + strRemoteMDBFileName))
            {
                INIFile objLatestMDB = new INIFile(AppendBS(MDBPath) + strRemoteMDBFileName);
                strLatestFolder = objLatestMDB.IniReadValue("DR", "SubFolder");

                string strPatchStatus = "";
                strPatchStatus = objLatestMDB.IniReadValue("DR", "PatchDB");
                // PatchDB is compared case-insensitively with "true": "True" selects PatchMDB, and
                // any other value selects BaseMDB.
                if (strPatchStatus.ToLower() == "true")
                    strLatestMDB = objLatestMDB.IniReadValue("DR", "PatchMDB");
                else
                    strLatestMDB = objLatestMDB.IniReadValue("DR", "BaseMDB");

                // Strips the folder prefix so only the file name remains, e.g. SubFolder "B01"
                // with BaseMDB "B01/base.mdf" yields "base.mdf".
                strLatestMDB = strLatestMDB.Replace(strLatestFolder + "/", "");

                string strLastUpdated = "";
                // LastUpdated is copied as raw text, whereas the scan path below writes a parsed
                // DateTime.
                strLastUpdated = objLatestMDB.IniReadValue("DR", "LastUpdated");

                objOutPut.IniWriteValue("Database", "Status", "Running");
                objOutPut.IniWriteValue("Database", "LatestTime", strLastUpdated);
                objOutPut.IniWriteValue("Database", "LatestFolder", strLatestFolder);
                objOutPut.IniWriteValue("Database", "LatestMDB", strLatestMDB);

                try
                {
                    // A failing size lookup is swallowed, leaving FileSize unwritten in the
                    // freshly recreated file.
                    long lFilesize = 0;
                    lFilesize = sync_GetFilesizeinServer(strLatestFolder, strLatestMDB);
                    objOutPut.IniWriteValue("Database", "FileSize", lFilesize.ToString());
                }
                catch { }

                //Delete DR.ini from incoming directory
                try
                {
                    // Removing the local copy means a later call takes this branch only if a new
                    // download succeeds.
                    if (File.Exists(AppendBS(MDBPath) + strRemoteMDBFileName)) File.Delete(AppendBS(MDBPath) + strRemoteMDBFileName);
                }
                catch { }
            }
            else
            {
                try
                {
                    // The root is listed first with "*". A null result switches to
                    // sync_DoFTPListing_New with "*.*" and sets bsNewSambaDR, which decides below
                    // whether directories or files are examined.
                    sitems = sync_DoFTPListing("*");
                    if (sitems == null)
                    {
                        // This method only sets the flag to true and never clears it, so once set
                        // it keeps selecting the directory branch in later calls.
                        bsNewSambaDR = true;
                        SambaRetryCNT = 0;
                        sitems = sync_DoFTPListing_New("*.*");
                    }


                    // Should the second listing also be null, reading Count throws; the outer
                    // catch logs it and Status ends as Error.
                    if (sitems.Count > 0)
                    {
                        if (this.strNpLog == "True" | this.strNpLog == "Trans")
                        {
                            WriteLogFile("Find Latest Catalog", 0, 1);
                        }
                        foreach (ListEntry itmLatestFoldernew in sitems)
                        {
                            if (this.strNpLog == "True" | this.strNpLog == "Trans")
                            {
                                WriteLogFile("Checking Folder: /" + itmLatestFoldernew.Name.ToString() + "/", 0, 1);
                            }
                            //Server return type
                            if (bsNewSambaDR == true)
                            {
                                // In this mode only directories are examined; within each, files
                                // matching "backup!mdf*.*" are listed and ranked by timestamp.
                                if (itmLatestFoldernew.Type == EntryType.Directory)
                                {
                                    subitems = sync_DoFTPListing_New(AppendFS(sFTPDirectory, itmLatestFoldernew.Name) + "backup!mdf*.*");

                                    if (subitems != null)
                                    {
                                        foreach (ListEntry itmFilenew in subitems)
                                        {
                                            // An empty timestamp ranks as MinValue, yet because
                                            // the test below is >= such a file still becomes the
                                            // pick while dtTime is MinValue.
                                            if (itmFilenew.TimeStamp == "")
                                                dtDate = DateTime.MinValue;
                                            else
                                            {
                                                try
                                                {
                                                    // Only a colon after the first character triggers
                                                    // the splitting. A timestamp with no colon goes
                                                    // straight to Convert.ToDateTime, and a
                                                    // colon-bearing one with a single part falls back to
                                                    // a fixed old date.
                                                    if (itmFilenew.TimeStamp.IndexOf(":") > 0)
                                                    {
                                                        times = itmFilenew.TimeStamp.Split(' ');
                                                        if (times.Length >= 3)
                                                        {
                                                            // A timestamp holding a colon is treated as a
                                                            // month-day-time listing with no year, so the
                                                            // current year is inserted before the time, e.g.
                                                            // "Mar 05 14:22" becomes "Mar 05 <current year>
                                                            // 14:22". Only the first three space-separated parts
                                                            // are used. A two-part one such as "2024-03-05
                                                            // 14:22" holds its own date and is read as is.
                                                            strFileDate = times[0] + " " + times[1] + " " + DateTime.Now.Year.ToString() + " " + times[2];
                                                        }
                                                        else if (times.Length == 2)
                                                            strFileDate = itmFilenew.TimeStamp;
                                                        else
                                                            strFileDate = "Jan 01 1990 12:00";
                                                    }
                                                    else
                                                        strFileDate = itmFilenew.TimeStamp;

                                                    // Parsed with Convert.ToDateTime under the current
                                                    // culture; any unparsable text becomes MinValue
                                                    // through the catch rather than stopping the scan.
                                                    dtDate = Convert.ToDateTime(strFileDate);
                                                }
                                                catch (Exception ex)
                                                {
                                                    dtDate = DateTime.MinValue;
                                                }
                                            }

                                            // With >=, ties go to the file seen later. For
                                            // example, two files both stamped "Mar 05 14:22" in
                                            // different folders resolve to the folder listed
                                            // second.
                                            if (dtDate >= dtTime)
                                            {
                                                dtTime = dtDate;
                                                strLatestFolder = itmLatestFoldernew.Name;
                                                strLatestMDB = itmFilenew.Name;

                                                // Database.ini is rewritten at every new leader, so
                                                // it shows the best-so-far during the scan; a
                                                // cancelled scan leaves Status at Running.
                                                objOutPut.IniWriteValue("Database", "Status", "Running");
                                                objOutPut.IniWriteValue("Database", "LatestTime", dtDate.ToString());
                                                objOutPut.IniWriteValue("Database", "LatestFolder", itmLatestFoldernew.Name.ToString());
                                                objOutPut.IniWriteValue("Database", "LatestMDB", itmFilenew.Name.ToString());

                                                try
                                                {
                                                    long lFilesize = 0;
                                                    // The size is looked up for each new leader; a
                                                    // failure is swallowed so the scan continues.
                                                    lFilesize = sync_GetFilesizeinServer(itmLatestFoldernew.Name.ToString(), itmFilenew.Name.ToString());
                                                    objOutPut.IniWriteValue("Database", "FileSize", lFilesize.ToString());
                                                }
                                                catch { }
                                            }

                                            // Checked after every file so a long listing stops
                                            // promptly; returning null here skips the final
                                            // Completed or Error status.
                                            if (this.BackupProgressStatus == "Cancel")
                                                return null;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // In the older listing mode only root entries of type File are
                                // examined. Each entry's name serves both as the folder and as the
                                // pattern's extension: an entry "X1" is listed as AppendFS("/",
                                // "X1") followed by "backup!mdf*.X1".
                                if (itmLatestFoldernew.Type == EntryType.File)
                                {
                                    // Uses DoFTPListing rather than one of the sync_ listing
                                    // methods used above.
                                    subitems = DoFTPListing(AppendFS(sFTPDirectory, itmLatestFoldernew.Name) + "backup!mdf*." + itmLatestFoldernew.Name);

                                    // Three-character names are logged whether or not tracing is
                                    // enabled.
                                    if (itmLatestFoldernew.Name.Length == 3)
                                    {
                                        WriteLogFile("Checking Folder: /" + itmLatestFoldernew.Name.ToString() + "/", 0, 1);
                                    }
                                    if (subitems != null)
                                    {
                                        // Ranking follows the same timestamp rules and >=
                                        // tie-break as the directory branch.
                                        foreach (ListEntry itmFilenew in subitems)
                                        {
                                            if (itmFilenew.TimeStamp == "")
                                                dtDate = DateTime.MinValue;
                                            else
                                            {
                                                try
                                                {
                                                    if (itmFilenew.TimeStamp.IndexOf(":") > 0)
                                                    {
                                                        times = itmFilenew.TimeStamp.Split(' ');
                                                        if (times.Length >= 3)
                                                        {
                                                            strFileDate = times[0] + " " + times[1] + " " + DateTime.Now.Year.ToString() + " " + times[2];
                                                        }
                                                        else if (times.Length == 2)
                                                            strFileDate = itmFilenew.TimeStamp;
                                                        else
                                                            strFileDate = "Jan 01 1990 12:00";
                                                    }
                                                    else
                                                        strFileDate = itmFilenew.TimeStamp;

                                                    dtDate = Convert.ToDateTime(strFileDate);
                                                }
                                                catch (Exception ex)
                                                {
                                                    dtDate = DateTime.MinValue;
                                                }
                                            }
                                            if (dtDate >= dtTime)
                                            {
                                                dtTime = dtDate;
                                                strLatestFolder = itmLatestFoldernew.Name;
                                                strLatestMDB = itmFilenew.Name;

                                                objOutPut.IniWriteValue("Database", "Status", "Running");
                                                objOutPut.IniWriteValue("Database", "LatestTime", dtDate.ToString());
                                                objOutPut.IniWriteValue("Database", "LatestFolder", itmLatestFoldernew.Name.ToString());
                                                objOutPut.IniWriteValue("Database", "LatestMDB", itmFilenew.Name.ToString());

                                                try
                                                {
                                                    long lFilesize = 0;
                                                    lFilesize = sync_GetFilesizeinServer(itmLatestFoldernew.Name.ToString(), itmFilenew.Name.ToString());
                                                    objOutPut.IniWriteValue("Database", "FileSize", lFilesize.ToString());
                                                }
                                                catch { }
                                            }

                                            if (this.BackupProgressStatus == "Cancel")
                                                return null;
                                        }
                                    }
                                }
                            }

                            // Also checked after each root entry, including entries skipped
                            // because of their type.
                            if (this.BackupProgressStatus == "Cancel")
                                return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the scan; a pick made before it is kept and still
                    // reported as Completed below.
                    WriteLogFile("Error in searching for latest folder, Error: " + ex.Message, 0, 1);
                }
            }

            // On the DR.ini path this holds the SubFolder value read; on the scan path it is set
            // only once a matching file has been compared.
            if (strLatestFolder == null)
            {
                objOutPut.IniWriteValue("Database", "Status", "Error");
                WriteLogFile("No Catalog found on the Server", 0, 1);
            }
            else
            {
                objOutPut.IniWriteValue("Database", "Status", "Completed");
            }

            return strLatestFolder;
        }

        #endregion Server Updated DateTime

        #region Connect To Server RBonelive

        /// <summary>
        /// Makes a single ConnectToServer attempt to serverURL and ServerPort, with no failover or
        /// waiting. Trimmed credentials are copied into sUsername, sPassword and sAccount first.
        /// Returns false on failure or on any exception.
        /// </summary>
        public bool RW_ConnectFTP_Old()
        {
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                // The log is redirected to Transfer.log in ST_LOGFolder only when that folder is
                // set; otherwise strLog keeps its value.
                strLog = ST_LOGFolder + "\\Transfer.log";
            }

            if (this.strNpLog == "True" | this.strNpLog == "Trans")
            {
                WriteLogFile("Calling RW_ConnectFTP().", 0, 1);
            }
            OriTransferStatus = "";

            bool bStatus = false;
            try
            {
                // Trim writes back to the properties, so surrounding whitespace is removed for
                // later calls as well; a null value throws here and yields false.
                serverURL = serverURL.Trim();
                Username = Username.Trim();
                Password = Password.Trim();
                bool bTempServer = false;
                sUsername = Username;
                sPassword = Password;
                sAccount = AccountGroup;

                // ST_AttemptWindow and ST_ServerStatus describe an attempt in progress and are
                // cleared once it returns.
                ST_AttemptWindow = DateTime.Now.ToString();
                ST_ServerStatus = "Connecting to server...";
                // ServerPort goes through Convert.ToInt32, so non-numeric text throws and is
                // caught as false.
                bStatus = ConnectToServer(serverURL, Convert.ToInt32(ServerPort), ref bTempServer);
                if (bStatus)
                {
                    if (this.strNpLog == "True" | this.strNpLog == "Trans")
                    {
                        WriteLogFile("RW_ConnectFTP(). Connected successfully", 0, 1);
                    }
                }
                else
                {
                    bStatus = false;
                    WriteLogFile("RW_ConnectFTP(). Connection failed!", 0, 1);
                }
                ST_AttemptWindow = "";
                ST_ServerStatus = "";
            }
            catch (Exception ex)
            {
                bStatus = false;
            }

            return bStatus;
        }

        /// <summary>
        /// Connect To Server with next failsafe server
        /// </summary>
        /// <returns></returns>
        public bool RW_ConnectFTP()
        {
            // Same log redirection as in RW_ConnectFTP_Old, applied before any short-cut so even
            // an early return leaves strLog set.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + "\\Transfer.log";
            }

            OriTransferStatus = "";

            bool bStatus = false;
            try
            {
                // Three short-cuts come before any attempt: an open session counts as success,
                // while a "Cancel" backup status or an empty serverURL returns false without
                // trying.
                if (ftpClnt.Connected)
                {
                    bStatus = true;
                }
                else if (this.BackupProgressStatus == "Cancel")
                {
                    bStatus = false;
                }
                else if (serverURL == null || serverURL == "")
                {
                    bStatus = false;
                }
                else
                {
                    // Trimmed credentials are copied for the connection, and strFTPPort becomes
                    // the default port for servers listed without one.
                    serverURL = serverURL.Trim();
                    Username = Username.Trim();
                    Password = Password.Trim();
                    bool bTempServer = false;
                    sUsername = Username;
                    sPassword = Password;
                    sAccount = AccountGroup;

                    strFTPPort = ServerPort;
                    strFTPURL = serverURL;

                    if (this.strNpLog == "True" | this.strNpLog == "Trans")
                    {
                        WriteLogFile("Calling RW_ConnectFTP().", 0, 1);
                        WriteLogFile("RW_ConnectFTP() --> serverURL : " + serverURL, 0, 1);
                        WriteLogFile("RW_ConnectFTP() --> ServerPort : " + ServerPort, 0, 1);
                        WriteLogFile("RW_ConnectFTP() --> Username : " + Username, 0, 1);
                        // The password is masked in the log; the other settings are written as
                        // they are.
                        WriteLogFile("RW_ConnectFTP() --> Password : ********", 0, 1);
                        WriteLogFile("RW_ConnectFTP() --> AccountGroup : " + AccountGroup, 0, 1);
                    }

                    string strURL = null;
                    string strPort = null;
                    string[] stractcServer;
                    string strTempServer = "";
                    bool TempFailSafe = false;
                    miFailsafeIX = 0;
                    if (this.strNpLog == "True" | this.strNpLog == "Trans")
                    {
                        WriteLogFile("Connecting to server...", 0, 1);
                    }

                    ST_AttemptWindow = DateTime.Now.ToString();
                    ST_ServerStatus = "Connecting to server...";

                    WriteLogFile("Trying to Connect to " + ST_ProductName + " server...", 2, 0);

                    // CurrentServer(false) supplies the first server to try; after each failure
                    // CurrentServer(true) supplies the next one.
                    strTempServer = CurrentServer(false);
                    // Leaves only on success, a reply starting with 530, Cancel, a null next
                    // server while TempFailSafe is set, or an exception caught below; otherwise it
                    // keeps retrying.
                    while (!bStatus)
                    {
                        WriteLogFile("RW_ConnectFTP() --> While Begin()", 3, 1);

                        if ((strTempServer != null) && (strTempServer != ""))
                        {
                            // A "host:port" entry is split on the colon, e.g. "host:2121" gives
                            // URL "host" and port "2121". Entries without a colon, null or empty,
                            // use strFTPPort.
                            if (strTempServer.IndexOf(":") > 0)
                            {
                                stractcServer = strTempServer.Split(':');
                                if (stractcServer.Length > 0)
                                {
                                    strURL = stractcServer.GetValue(0).ToString();
                                    strPort = stractcServer.GetValue(1).ToString();
                                }
                            }
                            else
                            {
                                strURL = strTempServer;
                                strPort = strFTPPort;
                            }
                        }
                        else
                        {
                            strURL = strTempServer;
                            strPort = strFTPPort;
                        }

                        if (this.strNpLog == "True" | this.strNpLog == "Trans")
                        {
                            WriteLogFile("RW_ConnectFTP() --> strURL : " + strURL, 0, 1);
                            WriteLogFile("RW_ConnectFTP --> Connecting to Server, Address : " + strURL + " ,Port : " + strPort, 0, 1);
                        }

                        // Checked before each wait: marks the transfer Completed, sets
                        // TransCompleted and leaves the loop with false.
                        if (this.BackupProgressStatus == "Cancel")
                        {
                            bStatus = false;
                            ST_TransferStatus = "Completed";
                            WriteLogFile("Transfer completed : TransCompleted 1 ", 1, 1);
                            TransCompleted = true;
                            break;
                        }

                        //To reconnect server after 30 sec for fat backup
                        //and wait 1 second for restore
                        if (!IsRestore)
                        {
                            // Outside restore, thirty one-second sleeps precede every attempt, the
                            // first included, blocking the calling thread for about 30 seconds.
                            bool flag = true;
                            int count = 0;
                            while (flag)
                            {
                                Thread.Sleep(1000);
                                count++;
                                if (count >= 30)
                                {
                                    flag = false;
                                }
                                if (!flag)
                                {
                                    break;
                                }

                            }
                        }
                        else //Restore
                        {
                            // During restore the delay grows 5 seconds per earlier failure: a
                            // count of 2 gives 10 one-second sleeps, and a count of 9 is capped to
                            // 6, giving 30. With no failures yet it waits about 1.5 seconds,
                            // calling Application.DoEvents between sleeps so pending window
                            // messages are handled.
                            if (intRestoreConnCNT > 0)
                            {
                                // The cap is written back to the field, so the restore wait never
                                // exceeds 30 seconds however many attempts fail.
                                if (intRestoreConnCNT > 6) intRestoreConnCNT = 6;//30 sec

                                bool flag = true;
                                int count = 0;
                                while (flag)
                                {
                                    Thread.Sleep(1000);
                                    count++;
                                    if (count >= intRestoreConnCNT * 5)
                                    {
                                        flag = false;
                                    }
                                    if (!flag)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Thread.Sleep(500);
                                Application.DoEvents();
                                Thread.Sleep(500);
                                Application.DoEvents();
                                Thread.Sleep(500);
                            }
                        }

                        //Connect To Server
                        bStatus = ConnectToServer(strURL, Convert.ToInt32(strPort), ref bTempServer);

                        WriteLogFile("RW_ConnectFTP() --> Connected to server, Result : " + bStatus.ToString(), 2, 1);
                        if (bStatus) WriteLogFile("RW_ConnectFTP() --> Connected to server.", 0, 0);

                        if (!bStatus)
                        {
                            // Counts failures for the restore back-off above; it is reset to 0
                            // only after a successful connection.
                            intRestoreConnCNT++;
                            string strNextServer = CurrentServer(true);
                            WriteLogFile("RW_ConnectFTP() --> strTempServer : " + strNextServer, 3, 1);
                            WriteLogFile("RW_ConnectFTP() --> sFTPError : " + sFTPError, 3, 1);
                            // A reply code of 530 (FTP "not logged in") stops retrying at once,
                            // while other errors move on. sFTPError must hold at least three
                            // characters here, or Substring throws into the outer catch.
                            if (sFTPError.Substring(0, 3) == "530")
                            {
                                if (this.strNpLog == "True" | this.strNpLog == "Trans")
                                {
                                    WriteLogFile("RW_ConnectFTP() --> sFTPError : " + sFTPError.ToString(), 0, 1);
                                }

                                WriteLogFile("RW_ConnectFTP() --> FTP Error : 530... break()." + sFTPError, 3, 1);
                                break;
                            }

                            // With a next server the loop moves to it unless TempFailSafe is set;
                            // when CurrentServer(true) returns null, strTempServer keeps its value
                            // and the same server is retried.
                            if (strNextServer != null)
                            {
                                if (TempFailSafe)
                                {
                                    if (this.strNpLog == "True" | this.strNpLog == "Trans")
                                    {
                                        WriteLogFile("RW_ConnectFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                    }
                                }
                                else
                                {
                                    strTempServer = strNextServer;
                                    if (this.strNpLog == "True" | this.strNpLog == "Trans")
                                    {
                                        WriteLogFile("RW_ConnectFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                        WriteLogFile("RW_ConnectFTP() --> strTempServer : " + strNextServer.ToString(), 0, 1);
                                    }
                                }
                            }
                            else
                            {
                                // Only with TempFailSafe set does the lack of a next server end
                                // the loop.
                                if (TempFailSafe)
                                {
                                    WriteLogFile("RW_ConnectFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                    WriteLogFile("RW_ConnectFTP() --> break().", 3, 1);
                                    break;
                                }

                                if (this.strNpLog == "True" | this.strNpLog == "Trans")
                                {
                                    WriteLogFile("RW_ConnectFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                }
                            }
                        }


                    }


                    if (bStatus)
                    {
                        // Reset so a later restore connection starts without any back-off delay.
                        intRestoreConnCNT = 0;

                        // The message wording depends on whether ST_ServerURL contains "hotsite";
                        // this method does not assign ST_ServerURL.
                        if (ST_ServerURL.Contains("hotsite"))
                        {
                            WriteLogFile("CONNECT: Connected Successfully to HotSite Server", 0, 0);
                        }
                        else
                        {
                            WriteLogFile("CONNECT: Connected Successfully to " + ST_ProductName + " server (" + ST_ServerURL.ToString() + ")", 2, 0);
                        }

                        if (this.strNpLog == "True" | this.strNpLog == "Trans")
                        {
                            WriteLogFile("ConnectHSFTP(). Connected to server.", 0, 1);
                            WriteLogFile("ConnectHSFTP(). Connected to server.", 0, 0);
                        }
                    }
                    else
                    {
                        bStatus = false;
                        WriteLogFile("RW_ConnectFTP(). Failed to connect to server.", 0, 1);
                    }
                }
                // Reached by the short-cut branches as well as the loop, so the in-progress fields
                // are cleared on every path that does not throw.
                ST_AttemptWindow = "";
                ST_ServerStatus = "";
            }
            catch (Exception ex)
            {
                // Any exception becomes false, and the configured server settings are logged with
                // the password masked.
                bStatus = false;
                WriteLogFile("Excp(RW_ConnectFTP()). Ex : " + ex.Message.ToString(), 3, 1);
                WriteLogFile("RW_ConnectFTP() --> serverURL : " + serverURL, 0, 1);
                WriteLogFile("RW_ConnectFTP() --> ServerPort : " + ServerPort, 0, 1);
                WriteLogFile("RW_ConnectFTP() --> Username : " + Username, 0, 1);
                WriteLogFile("RW_ConnectFTP() --> Password : ********", 0, 1);
                WriteLogFile("RW_ConnectFTP() --> AccountGroup : " + AccountGroup, 0, 1);
            }
            return bStatus;
        }

        #endregion Connect To Server RBonelive

        #region FTP_MKDIR

        /// <summary>
        /// Creates sSubFolder on the server through DoMkdir without checking the connection first.
        /// Returns true unless DoMkdir throws, in which case the message is logged and not
        /// rethrown.
        /// </summary>
        public bool RW_DoMakeDirectory(string sSubFolder)
        {
            bool bStatus = false;
            if (this.strNpLog == "True" | this.strNpLog == "Trans")
            {
                WriteLogFile("Calling RW_DoMakeDirectory().", 0, 1);
                WriteLogFile("RW_DoMakeDirectory(). --> sSubFolder : " + sSubFolder, 0, 1);
            }
            try
            {
                DoMkdir(sSubFolder);
                bStatus = true;
            }
            catch (Exception ex)
            {
                bStatus = false;
                WriteLogFile("Unable to create the folder for server backup. Exc1 : " + ex.Message.ToString(), 0, 1);
                WriteLogFile("RW_DoMakeDirectory(). --> Sub Folder : " + sSubFolder, 0, 1);
            }
            return bStatus;
        }

        #endregion FTP_MKDIR
    }
}
