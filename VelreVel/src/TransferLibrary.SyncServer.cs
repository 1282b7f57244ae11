/*
 * Manages folders and files on the remote FTP server for a sync job through the shared ftpClnt
 * client: it lists server folders and files, checks whether a backup set is still present, reads
 * sizes, deletes folders with a raw RMDF command, uploads files and checks uploads by size. Calls
 * that find ftpClnt disconnected try ConnectHSFTP (ConnectFTP in TC_VerifyFileinServer) before
 * giving up. Listing helpers fall back to one another and, on failure, close the client, build a
 * new Ftp instance and reconnect, bounded by the shared counters SambaRetryCNT/SambaRetry and
 * SambaFileRetryCNT. Results also travel through fields: sync_Errormsg holds the last message,
 * lstEntriesNew the last listing, bsNewSambaDR which listing style succeeded.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Delimon.Win32.IO;
using Dart.PowerTCP.Ftp;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Removes a server folder by sending RMDF with the folder path built from sFTPDirectory
        /// and sSubFolder, reconnecting first if the client is down. Success means SendCommand
        /// returned without throwing; the reply kept in strResult is not inspected. On a false
        /// result the reason is in sync_Errormsg.
        /// </summary>
        public bool sync_DeleteFolderinServer(string sSubFolder)
        {
            // Cleared first so a message left by an earlier call is never reported for this one.
            sync_Errormsg = "";
            string strResult = "";

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DeleteFolderinServer().", 0, 1);
                WriteLogFile("sync_DeleteFolderinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
            }

            try
            {
                if (string.IsNullOrEmpty(sSubFolder))
                {
                    sync_Errormsg = "Subfolder shouldn't be blank.";
                    return false;
                }
                // Both branches send the same command; the second runs only after ConnectHSFTP
                // reports success, and a false from it ends with a fixed message instead of an
                // exception text.
                if (ftpClnt.Connected)
                {
                    try
                    {
                        strResult = ftpClnt.SendCommand("RMDF " + AppendFS(sFTPDirectory, sSubFolder));
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        sync_Errormsg = ex.Message.ToString();
                        return false;
                    }
                }
                else
                {
                    if (ConnectHSFTP())
                    {
                        try
                        {
                            strResult = ftpClnt.SendCommand("RMDF " + AppendFS(sFTPDirectory, sSubFolder));
                            return true;
                        }
                        catch (System.Exception ex)
                        {
                            sync_Errormsg = ex.Message.ToString();
                            return false;
                        }
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                string errmsg = ex.Message;
                sync_Errormsg = errmsg;
                WriteLogFile("Excp(sync_DeleteFolderinServer()). -- Ex : " + errmsg, 0, 1);
                WriteLogFile("sync_DeleteFolderinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Same as sync_DeleteFolderinServer, except the folder is removed only when IsBaseExist
        /// reports no live backup set under it; if one is found, or the folder cannot be listed, the
        /// method returns false and leaves sync_Errormsg empty.
        /// </summary>
        public bool sync_DeleteFolderinServerSync(string sSubFolder)
        {
            sync_Errormsg = "";
            string strResult = "";

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DeleteFolderinServer().", 0, 1);
                WriteLogFile("sync_DeleteFolderinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
            }

            try
            {
                if (string.IsNullOrEmpty(sSubFolder))
                {
                    sync_Errormsg = "Subfolder shouldn't be blank.";
                    return false;
                }
                if (ftpClnt.Connected)
                {
                    try
                    {
                        // IsBaseExist may drop and rebuild ftpClnt while retrying a failed
                        // listing, so the RMDF below can go over a fresh connection.
                        bool bexist = IsBaseExist(sSubFolder, false, true);
                        if (!bexist)
                        {
                            strResult = ftpClnt.SendCommand("RMDF " + AppendFS(sFTPDirectory, sSubFolder));
                            return true;
                        }
                        else { return false; }
                    }
                    catch (System.Exception ex)
                    {
                        sync_Errormsg = ex.Message.ToString();
                        return false;
                    }
                }
                else
                {
                    if (ConnectHSFTP())
                    {
                        try
                        {
                            // Same check as the connected branch, run only after ConnectHSFTP has
                            // succeeded.
                            bool bexist = IsBaseExist(sSubFolder, false, true);
                            if (!bexist)
                            {
                                strResult = ftpClnt.SendCommand("RMDF " + AppendFS(sFTPDirectory, sSubFolder));
                                return true;
                            }
                            else { return false; }
                        }
                        catch (System.Exception ex)
                        {
                            sync_Errormsg = ex.Message.ToString();
                            return false;
                        }
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                string errmsg = ex.Message;
                sync_Errormsg = errmsg;
                WriteLogFile("Excp(sync_DeleteFolderinServer()). -- Ex : " + errmsg, 0, 1);
                WriteLogFile("sync_DeleteFolderinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Reports whether a backup set for sFolderName is still present on the server.
        /// bwithFileSize and bAllFiles are passed through unchanged to retries and do not affect
        /// the match. Returns true on any listing error once retries run out, so a caller that
        /// deletes the folder on false keeps it when the server could not be read.
        /// </summary>
        public bool IsBaseExist(string sFolderName, bool bwithFileSize, bool bAllFiles)
        {
            // Starts true so an exception or a listing that never arrives leaves the answer as
            // existing; only a listing that came back can turn it to false.
            bool bexist = true;
            Listing entries = null;

            try
            {
                // DoFTPListing with a trailing "*" is tried first; on null, sync_DoFTPFileListing
                // is given "*.*" as search criteria, which closes and reconnects the client before
                // listing the path.
                entries = DoFTPListing(AppendFS(sFTPDirectory, sFolderName) + "*");
                if (entries == null)
                    entries = sync_DoFTPFileListing(AppendFS(sFTPDirectory, sFolderName) + "*.*", "*.*");

                if (entries != null)
                {
                    // Cleared once a listing exists, so an empty listing, or one with no matching
                    // backup entry, reports the set absent.
                    bexist = false;
                    foreach (ListEntry entry in entries)
                    {
                        // A set counts as existing only when an entry name holds "backup!" and
                        // "}(B)." followed by the folder name; the first such entry without "mdf"
                        // decides the result and the loop stops.
                        if (entry.Name.Contains("backup!"))
                        {
                            // This is a substring test, so for sFolderName "Job1" an entry
                            // containing "}(B).Job12" matches as well.
                            if (entry.Name.Contains("}(B)." + sFolderName))
                            {
                                // A matching entry whose name also contains "mdf" is skipped, so
                                // the set is reported absent only when no other entry matches.
                                if (entry.Name.Contains("mdf"))
                                {
                                    bexist = false;
                                    continue;
                                }
                                else
                                {
                                    bexist = true;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception during listing or matching is logged and reported as existing; if
                // entries is still null, the retry below can replace this result.
                WriteLogFile("Excp(IsBaseExist()). -- Ex : " + ex.Message.ToString(), 0, 1);
                bexist = true;
            }

            // Retries only when no listing was obtained and SambaFileRetryCNT is below 5. The
            // counter is raised here and in sync_GetServerFiles but reset by neither, so retries
            // used by earlier calls shrink the budget left for later ones; as it rises by one per
            // retry, the recursion stops once it reaches 5.
            if (SambaFileRetryCNT < 5)
            {
                if (entries == null)
                {
                    Thread.Sleep(1000);

                    try
                    {
                        // Errors while disconnecting are ignored so the rebuild goes on even when
                        // the old connection is already broken.
                        DisConnectFTP();
                    }
                    catch { }

                    // A new Ftp instance replaces the shared client; event handlers attached to
                    // the old instance do not carry over, which is why the upload methods attach
                    // them on each call.
                    ftpClnt = new Ftp();

                    if (!ftpClnt.Connected)
                        ConnectHSFTP();

                    SambaFileRetryCNT = SambaFileRetryCNT + 1;
                    // The recursive result replaces bexist, so the value returned comes from the
                    // last attempt.
                    bexist = IsBaseExist(sFolderName, bwithFileSize, bAllFiles);
                }
            }

            return bexist;
        }


        /// <summary>
        /// Lists sListSpec in a single attempt with the second List argument true. On failure it
        /// waits three seconds, stores the message in sFTPError, sets bsNewSambaDR to true and
        /// returns null; on success bsNewSambaDR is false.
        /// </summary>
        private Listing sync_DoFTPListing(string sListSpec)
        {
            Listing localEntries = null;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DoFTPListing().", 0, 1);
                WriteLogFile("sync_DoFTPListing(). --> sListSpec : " + sListSpec, 0, 1);
            }

            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPListing(). --> STEP 1", 0, 1);
                }

                // Application.DoEvents lets the Windows Forms message loop run before the blocking
                // List call so the UI can repaint.
                Application.DoEvents();

                bsNewSambaDR = false;

                localEntries = ftpClnt.List(sListSpec, true);

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPListing(). --> STEP 2", 0, 1);
                }

            }
            catch (System.Exception ex)
            {
                localEntries = null;
                Application.DoEvents();
                // The pause is taken on the calling thread, so a UI caller is held for those three
                // seconds.
                System.Threading.Thread.Sleep(3000);
                bsNewSambaDR = true;
                sFTPError = "Error in listing directory, Error Information: " + ex.Message;

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPListing(). --> Ex : " + sFTPError, 0, 1);
                }
            }
            return localEntries;
        }

        /// <summary>
        /// Lists sListSpec, returning the result and also storing it in lstEntriesNew. The spec
        /// "*.*" counts one SambaRetryCNT attempt, closes ftpClnt, creates and connects a new
        /// client and lists with the second List argument false. Any other spec is listed with true
        /// first and listed again with false when that gave null or no entries, as long as
        /// SambaRetryCNT is at most SambaRetry.
        /// </summary>
        private Listing sync_DoFTPListing_New(string sListSpec)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DoFTPListing_New().", 0, 1);
                WriteLogFile("sync_DoFTPListing_New(). --> sListSpec : " + sListSpec, 0, 1);
            }

            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPListing_New(). --> STEP 1", 0, 1);
                }

                // Resets any wait cursor the caller may have set.
                Cursor.Current = Cursors.Default;

                if (sListSpec == "*.*")
                {
                    // Only this "*.*" path raises SambaRetryCNT, which is what bounds the retry
                    // recursion in the catch; sync_GetServerFolders sets it to 0 before calling
                    // here.
                    SambaRetryCNT = SambaRetryCNT + 1;

                    Application.DoEvents();

                    // Close runs before the new instance is built; an exception from Close goes to
                    // the catch and its retry.
                    ftpClnt.Close();

                    ftpClnt = new Ftp();

                    if (!ftpClnt.Connected)
                        ConnectHSFTP();

                    Application.DoEvents();

                    lstEntriesNew = ftpClnt.List(sListSpec, false);
                }
                else
                {
                    lstEntriesNew = ftpClnt.List(sListSpec, true);

                    try
                    {
                        if (lstEntriesNew == null)
                        {
                            // Empty block once the retry budget is spent: the null or empty result
                            // is returned as it is.
                            if (SambaRetryCNT > SambaRetry) { }
                            else { lstEntriesNew = ftpClnt.List(sListSpec, false); }
                        }
                        else if (lstEntriesNew.Count == 0)
                        {
                            if (SambaRetryCNT > SambaRetry) { }
                            else { lstEntriesNew = ftpClnt.List(sListSpec, false); }
                        }
                    }
                    catch { lstEntriesNew = null; }
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPListing_New(). --> STEP 2", 0, 1);
                }
                return lstEntriesNew;

            }
            catch (System.Exception)
            {
                // After an exception, while SambaRetryCNT is within SambaRetry, the method waits
                // three seconds, reconnects through the "*.*" path and lists again; otherwise it
                // returns null. Example: with SambaRetry 2 and the counter at 0, failing "*.*"
                // attempts run with the counter at 1, 2 and 3, and the third stops because 3
                // exceeds 2.
                lstEntriesNew = null;
                if (SambaRetryCNT <= SambaRetry)
                {
                    Thread.Sleep(3000);
                    // The recursive call's return value is discarded; the caller gets its effect
                    // through the shared lstEntriesNew field, which the retry overwrites. A folder
                    // spec is listed again after that reconnect.
                    sync_DoFTPListing_New("*.*");
                    if (sListSpec != "*.*")
                        sync_DoFTPListing_New(sListSpec);
                }
            }
            // Returns the field, so a retry that succeeded inside the recursion is what the outer
            // caller receives.
            return lstEntriesNew;
        }

        /// <summary>
        /// Works like sync_DoFTPListing_New, but the reconnect path is chosen by sSearchCriteria
        /// being "*.*" while sListSpec is what gets listed, so a full path such as a folder plus
        /// "*.*" can be listed on a fresh connection.
        /// </summary>
        private Listing sync_DoFTPFileListing(string sListSpec, string sSearchCriteria)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DoFTPFileListing().", 0, 1);
                WriteLogFile("sync_DoFTPFileListing(). --> sListSpec : " + sListSpec, 0, 1);
            }

            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPFileListing(). --> STEP 1", 0, 1);
                }

                Cursor.Current = Cursors.Default;

                if (sSearchCriteria == "*.*")
                {
                    // The retry counter is raised only on this "*.*" criteria path.
                    SambaRetryCNT = SambaRetryCNT + 1;

                    Application.DoEvents();

                    ftpClnt.Close();

                    ftpClnt = new Ftp();

                    if (!ftpClnt.Connected)
                        ConnectHSFTP();

                    Application.DoEvents();

                    lstEntriesNew = ftpClnt.List(sListSpec, false);
                }
                else
                {
                    lstEntriesNew = ftpClnt.List(sListSpec, true);

                    try
                    {
                        if (lstEntriesNew == null)
                        {
                            if (SambaRetryCNT > SambaRetry) { }
                            else { lstEntriesNew = ftpClnt.List(sListSpec, false); }
                        }
                        else if (lstEntriesNew.Count == 0)
                        {
                            if (SambaRetryCNT > SambaRetry) { }
                            else { lstEntriesNew = ftpClnt.List(sListSpec, false); }
                        }
                    }
                    catch { lstEntriesNew = null; }
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("sync_DoFTPFileListing(). --> STEP 2", 0, 1);
                }
                return lstEntriesNew;

            }
            catch (System.Exception)
            {
                // The value returned below is whatever the nested attempt left in lstEntriesNew,
                // or null if every attempt failed.
                lstEntriesNew = null;
                if (SambaRetryCNT <= SambaRetry)
                {
                    Thread.Sleep(3000);

                    // The retry lists the original spec again.
                    sync_DoFTPFileListing(sListSpec, sSearchCriteria);
                }
            }
            return lstEntriesNew;
        }

        /// <summary>
        /// Builds the list of top-level server entries as Folder_List items of name and type. It
        /// lists "*" through DoFTPListing first; on null it resets SambaRetryCNT and lists "*.*"
        /// through sync_DoFTPListing_New, and a non-empty result from that path sets bsNewSambaDR.
        /// On any exception the error is logged and whatever was collected, possibly nothing, is
        /// returned.
        /// </summary>
        public List<Folder_List> sync_GetServerFolders()
        {
            List<Folder_List> lstFolders = new List<Folder_List>();
            Listing entries = null;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("sync_GetServerFolders(). --> Searching for folders on Server.", 0, 1);
            }

            try
            {
                // Cleared first so the type mapping below uses the server's entry types unless the
                // fallback listing is what succeeded.
                bsNewSambaDR = false;

                entries = DoFTPListing("*");
                if (entries == null)
                {
                    // Resetting the counter gives the fallback its full SambaRetry budget
                    // regardless of earlier calls.
                    SambaRetryCNT = 0;
                    entries = sync_DoFTPListing_New("*.*");

                    if (entries != null && entries.Count > 0)
                        bsNewSambaDR = true;
                }

                // If both listings returned null, reading Count throws and the catch below leads
                // to an empty list.
                if (entries.Count > 0)
                {
                    foreach (ListEntry entry in entries)
                    {
                        // With the first listing the type comes from the entry itself; with the
                        // fallback listing each name is classed by keywords instead.
                        if (!bsNewSambaDR)
                        {
                            lstFolders.Add(new Folder_List(entry.Name, entry.Type.ToString()));
                        }
                        else
                        {
                            // Keywords are checked in order on the lower-cased name, and the first
                            // one found marks the entry "File"; any other name becomes
                            // "Directory". "dr" is a plain substring, so a name such as "Address"
                            // is also classed "File".
                            if (entry.Name.ToLower().Contains("recover"))
                                lstFolders.Add(new Folder_List(entry.Name, "File"));
                            else if (entry.Name.ToLower().Contains("escrow"))
                                lstFolders.Add(new Folder_List(entry.Name, "File"));
                            else if (entry.Name.ToLower().Contains("rbsupdate"))
                                lstFolders.Add(new Folder_List(entry.Name, "File"));
                            else if (entry.Name.ToLower().Contains("configure"))
                                lstFolders.Add(new Folder_List(entry.Name, "File"));
                            else if (entry.Name.ToLower().Contains("dr"))
                                lstFolders.Add(new Folder_List(entry.Name, "File"));
                            else
                                lstFolders.Add(new Folder_List(entry.Name, "Directory"));
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                WriteLogFile("Excp(sync_GetServerFolders()). -- Ex : " + ex.Message.ToString(), 0, 1);
            }
            return lstFolders;
        }

        /// <summary>
        /// Returns the entries under sFolderName as Files_List items of name, size, type, timestamp
        /// and folder. Listings are tried in turn, each only when the previous gave null:
        /// DoFTPListing with "*", sync_DoFTPFileListing with "*.*" on a fresh connection, then
        /// DoFTPListing with "*.*". With bAllFiles false, bookkeeping names are dropped; with
        /// bwithFileSize, entries listed at size 0 get their size from the server. An empty result
        /// leads to a reconnect and a further call, within the SambaFileRetryCNT budget.
        /// </summary>
        public List<Files_List> sync_GetServerFiles(string sFolderName, bool bwithFileSize, bool bAllFiles)
        {
            Listing entries = null;
            List<Files_List> lstFiles = new List<Files_List>();

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("sync_GetServerFiles(). --> Searching files on Server.", 0, 1);
            }

            try
            {
                entries = DoFTPListing(AppendFS(sFTPDirectory, sFolderName) + "*");

                if (entries != null)
                {
                    foreach (ListEntry entry in entries)
                    {
                        if (entry.Name == sFolderName)
                        {
                            lstFiles = new List<Files_List>();
                        }
                    }
                }

                if (entries == null)
                    entries = sync_DoFTPFileListing(AppendFS(sFTPDirectory, sFolderName) + "*.*", "*.*");

                if (entries != null)
                {
                    foreach (ListEntry entry in entries)
                    {
                        if (entry.Name == sFolderName)
                        {
                            lstFiles = new List<Files_List>();
                        }
                    }
                }

                if (entries == null)
                    entries = DoFTPListing(AppendFS(sFTPDirectory, sFolderName) + "*.*");

                if (entries != null)
                {
                    foreach (ListEntry entry in entries)
                    {
                        if (entry.Name == sFolderName)
                        {
                            lstFiles = new List<Files_List>();
                            // A listing entry named exactly sFolderName returns an empty list at
                            // once; this return also skips the retry block below, so no reconnect
                            // follows.
                            return lstFiles;
                        }
                    }
                }

                if (entries != null)
                {
                    foreach (ListEntry entry in entries)
                    {
                        if (entry.Name == sFolderName)
                        {
                            lstFiles = new List<Files_List>();
                            return lstFiles;
                        }

                        // When the listing reports 0, sync_GetFilesizeinServer is asked instead;
                        // it returns 0 on any failure, so the item can still carry 0.
                        if (bwithFileSize)
                        {
                            if (entry.Size == 0)
                            {
                                long fsize = 0;
                                fsize = sync_GetFilesizeinServer(sFolderName, entry.Name);

                                if (bAllFiles)
                                    lstFiles.Add(new Files_List(entry.Name, fsize, entry.Type.ToString(), entry.TimeStamp, sFolderName));
                                else
                                {
                                    // Comparisons use the lower-cased name: logs.zip and
                                    // %session$info.ini must match in full, while backup!mdb{ and
                                    // backup!mdf{ may appear anywhere. Example:
                                    // "Backup!MDF{x}.dat" lowercases to contain "backup!mdf{" and
                                    // is left out.
                                    if (entry.Name.ToLower() == "logs.zip") { }
                                    else if (entry.Name.ToLower() == "%session$info.ini") { }
                                    else if (entry.Name.ToLower().Contains("backup!mdb{")) { }
                                    else if (entry.Name.ToLower().Contains("backup!mdf{")) { }
                                    else
                                        lstFiles.Add(new Files_List(entry.Name, fsize, entry.Type.ToString(), entry.TimeStamp, sFolderName));
                                }

                            }
                            else
                            {
                                // A non-zero listed size is used as reported, without a server
                                // query.
                                if (bAllFiles)
                                    lstFiles.Add(new Files_List(entry.Name, entry.Size, entry.Type.ToString(), entry.TimeStamp, sFolderName));
                                else
                                {
                                    if (entry.Name.ToLower() == "logs.zip") { }
                                    else if (entry.Name.ToLower() == "%session$info.ini") { }
                                    else if (entry.Name.ToLower().Contains("backup!mdb{")) { }
                                    else if (entry.Name.ToLower().Contains("backup!mdf{")) { }
                                    else
                                        lstFiles.Add(new Files_List(entry.Name, entry.Size, entry.Type.ToString(), entry.TimeStamp, sFolderName));
                                }
                            }
                        }
                        else
                        {

                            // Without bwithFileSize the listed size is used even when it is 0.
                            if (bAllFiles)
                                lstFiles.Add(new Files_List(entry.Name, entry.Size, entry.Type.ToString(), entry.TimeStamp, sFolderName));
                            else
                            {
                                if (entry.Name.ToLower() == "logs.zip") { }
                                else if (entry.Name.ToLower() == "%session$info.ini") { }
                                else if (entry.Name.ToLower().Contains("backup!mdb{")) { }
                                else if (entry.Name.ToLower().Contains("backup!mdf{")) { }
                                else
                                    lstFiles.Add(new Files_List(entry.Name, entry.Size, entry.Type.ToString(), entry.TimeStamp, sFolderName));
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and the list built so far goes on to the retry check.
                WriteLogFile("Excp(sync_GetServerFolders()). -- Ex : " + ex.Message.ToString(), 0, 1);
            }

            // Retries when the list is empty and SambaFileRetryCNT is below 5, after a one-second
            // pause and a full client rebuild, so a folder that is really empty costs the
            // remaining retries before returning empty. Example: with the counter at 3, two more
            // attempts run.
            if (SambaFileRetryCNT < 5)
            {
                if (lstFiles == null || lstFiles.Count == 0)
                {
                    Thread.Sleep(1000);

                    try
                    {
                        DisConnectFTP();
                    }
                    catch { }

                    ftpClnt = new Ftp();

                    if (!ftpClnt.Connected)
                        ConnectHSFTP();

                    SambaFileRetryCNT = SambaFileRetryCNT + 1;
                    lstFiles = sync_GetServerFiles(sFolderName, bwithFileSize, bAllFiles);
                }
            }

            return lstFiles;
        }

        /// <summary>
        /// Returns the server's size for sFileName in sSubFolder, reconnecting with ConnectHSFTP
        /// when needed. A failed connection or a GetSize exception returns 0 with sync_Errormsg
        /// set, so 0 can mean an empty file or a failure; sync_Errormsg, cleared on entry, tells
        /// them apart.
        /// </summary>
        public long sync_GetFilesizeinServer(string sSubFolder, string sFileName)
        {
            sync_Errormsg = "";
            long fsize = 0;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_GetFilesizeinServer().", 0, 1);
                WriteLogFile("sync_GetFilesizeinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("sync_GetFilesizeinServer(). --> sFileName : " + sFileName, 0, 1);
            }


            try
            {
                if (ftpClnt.Connected)
                {
                    fsize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                }
                else
                {
                    if (ConnectHSFTP())
                    {
                        fsize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return 0;
                    }
                }
                return fsize;
            }
            catch (System.Exception ex)
            {
                string errmsg = ex.Message;
                sync_Errormsg = errmsg;
                WriteLogFile("Excp(sync_GetFilesizeinServer()). -- Ex : " + errmsg, 0, 1);
                WriteLogFile("sync_GetFilesizeinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("sync_GetFilesizeinServer(). --> sFileName : " + sFileName, 0, 1);
                return 0;
            }
        }

        /// <summary>
        /// Reports "Passive" when ftpClnt.Passive is set and "Active" otherwise, also "Active" when
        /// reading the property throws.
        /// </summary>
        public string IsPassive()
        {
            string sActive = "Active";
            try
            {
                if (ftpClnt.Passive)
                    return "Passive";
                else
                    return sActive;
            }
            catch (System.Exception ex)
            {
                WriteLogFile("Excp(IsPassive()). Ex -- " + ex.Message.ToString(), 0, 1);
                return sActive;
            }
        }

        /// <summary>
        /// Uploads sFile under sSubFolder as sDestFileName plus sFileExt, reconnecting with
        /// ConnectHSFTP when the client is down. Exceptions from the connected path, or from the
        /// reconnect itself, are classified by message and then handed to
        /// RetryTransferFiletoServer, whose result becomes the result of this call.
        /// </summary>
        public bool TC_TransferFiletoServer(string sFile, string sSubFolder, string sDestFileName,
            int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TC_TransferFiletoServer().", 0, 1);
                WriteLogFile("TC_TransferFiletoServer(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1);
            }

            // Cancel is checked before any handler or network work, and again in the catch before
            // retrying, so a cancel set during a failed upload stops further attempts.
            if (BackupProgressStatus == "Cancel") { return false; }

            try
            {
                // Any earlier subscription is removed before the handlers are added, so repeated
                // uploads on the same client raise each event once.
                DetachFtpHandlers();
                // Handlers go onto whichever ftpClnt instance is current; listing retries can
                // replace that instance, so attaching them on each upload keeps progress and trace
                // events coming. Errors while attaching are ignored and the upload goes on.
                ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
            }
            catch (System.Exception) { }

            try
            {
                if (ftpClnt.Connected)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {

                        WriteLogFile("TC_TransferFiletoServer step 1.", 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);

                    }

                    ftpClnt.Restart = true;

                    // A Throttle of 0 or less leaves MaxTransferRate as the client already has it.
                    if (Throttle > 0)
                    {
                        ftpClnt.MaxTransferRate = Throttle;
                    }

                    // The remote name gets sFileExt appended; TC_TransferFiletoServer_SendDB uses
                    // sDestFileName without it.
                    ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TC_TransferFiletoServer step 2.", 0, 1);
                    }

                    return true;
                }
                else
                {
                    WriteLogFile("TC_TransferFiletoServer(). --> Ftp is disconnected.", 0, 1);

                    WriteLogFile("TC_TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);

                    if (ConnectHSFTP())
                    {
                        WriteLogFile("TC_TransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
                        // This branch has its own catch, so a Put that fails after reconnecting
                        // logs and returns false without going through RetryTransferFiletoServer.
                        try
                        {
                            ftpClnt.Restart = true;

                            if (Throttle > 0)
                            {
                                ftpClnt.MaxTransferRate = Throttle;
                            }

                            ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);
                            return true;
                        }
                        catch (System.Exception ex)
                        {
                            WriteLogFile("Excp(TC_TransferFiletoServer()).. Ex -- " + ex.Message.ToString(), 0, 1);

                            WriteLogFile("TC_TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);

                            return false;
                        }
                    }
                    else
                    {
                        WriteLogFile("TC_TransferFiletoServer(). --> Re-try failed.", 0, 1);

                        WriteLogFile("TC_TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);

                        return false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The message is matched by substring: "150 Opening Binary mode data connection"
                // is left alone, a PASV problem sends a raw PASV command, a closed or failed
                // connection calls Logout, and other messages are logged in verbose modes. Every
                // case falls through to the cancel check and the retry.
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection")) { }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    // If this SendCommand throws, the exception leaves the method without reaching
                    // the retry.
                    string strReply = ftpClnt.SendCommand("PASV");
                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    Logout();
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    Logout();
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Excp(TC_TransferFiletoServer()). Ex -- " + ex.Message.ToString(), 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                    }
                }

                if (BackupProgressStatus == "Cancel") { return false; }

                if (RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename))
                    return true;
                else
                {
                    WriteLogFile("TC_TransferFiletoServer(). --> Re-try failed.", 0, 1);

                    WriteLogFile("TC_TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);

                    return false;
                }

            }
        }

        /// <summary>
        /// Uploads the same way as TC_TransferFiletoServer but to sDestFileName with no sFileExt,
        /// and without any retry: every failure path ends with blnresult false. The local file is
        /// checked first, but a missing file is only logged and the upload is still attempted.
        /// </summary>
        public bool TC_TransferFiletoServer_SendDB(string sFile, string sSubFolder, string sDestFileName,
             int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {

            bool blnresult = false;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TC_TransferFiletoServer_SendDB().", 0, 1);
                WriteLogFile("TC_TransferFiletoServer_SendDB(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1);
            }

            // The missing-file message is written twice, with 0 and then 1 as the last argument;
            // the found message is written only in the "True", "Trans" or "Catalog" log modes.
            if (!(System.IO.File.Exists(sFile)))
            {
                WriteLogFile("File Not Exists - " + sFile, 0, 0);
                WriteLogFile("File Not Exists - " + sFile, 0, 1);
            }
            else
            {
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Catalog")
                    WriteLogFile("File Exists - " + sFile, 0, 1);
            }

            // Cancel is checked only here, since this method never retries after a failure.
            if (BackupProgressStatus == "Cancel") { return false; }

            try
            {
                DetachFtpHandlers();
                ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
            }
            catch (System.Exception) { }

            try
            {
                if (ftpClnt.Connected)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {

                        WriteLogFile("TC_TransferFiletoServer_SendDB step 1.", 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> sDestFileName : " + sDestFileName, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);

                    }

                    ftpClnt.Restart = true;

                    if (Throttle > 0)
                    {
                        ftpClnt.MaxTransferRate = Throttle;
                    }

                    ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TC_TransferFiletoServer_SendDB step 2.", 0, 1);
                    }

                    blnresult = true;
                }
                else
                {
                    WriteLogFile("TC_TransferFiletoServer_SendDB(). --> Ftp is disconnected.", 0, 1);

                    WriteLogFile("TC_TransferFiletoServer_SendDB(). --> Trying to reconnect ftp.", 0, 1);

                    if (ConnectHSFTP())
                    {
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> Ftp is re-connected.", 0, 1);
                        try
                        {
                            ftpClnt.Restart = true;

                            if (Throttle > 0)
                            {
                                ftpClnt.MaxTransferRate = Throttle;
                            }

                            ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                            blnresult = true;
                        }
                        catch (System.Exception ex)
                        {
                            WriteLogFile("Excp(TC_TransferFiletoServer_SendDB()).. Ex -- " + ex.Message.ToString(), 0, 1);

                            WriteLogFile("TC_TransferFiletoServer_SendDB(). File : " + sFile.ToString(), 0, 1);

                            blnresult = false;
                        }
                    }
                    else
                    {
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> Re-try failed.", 0, 1);

                        WriteLogFile("TC_TransferFiletoServer_SendDB(). File : " + sFile.ToString(), 0, 1);

                        blnresult = false;
                    }

                }
            }
            catch (System.Exception ex)
            {
                // Same message handling as TC_TransferFiletoServer, except that the result is set
                // to false instead of calling RetryTransferFiletoServer.
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection")) { }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    string strReply = ftpClnt.SendCommand("PASV");
                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    Logout();
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    Logout();
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Excp(TC_TransferFiletoServer_SendDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("TC_TransferFiletoServer_SendDB(). --> sDestFileName : " + sDestFileName, 0, 1);
                    }
                }

                blnresult = false;
            }

            return blnresult;

        }

        /// <summary>
        /// Confirms an upload by comparing the server's size for sFileName in sSubFolder with
        /// PrepSize. When the client is down it reconnects with ConnectFTP, not ConnectHSFTP as the
        /// other methods here do. A false result carries its reason in sync_Errormsg.
        /// </summary>
        public bool TC_VerifyFileinServer(string sSubFolder, string sFileName, long PrepSize)
        {
            sync_Errormsg = "";

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TC_VerifyFileinServer().", 0, 1);
                WriteLogFile("TC_VerifyFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("TC_VerifyFileinServer(). --> sFileName : " + sFileName, 0, 1);
            }

            try
            {
                long fsize = 0;

                // A PrepSize of 0 counts as verified without contacting the server.
                if (PrepSize == 0) return true;

                if (ftpClnt.Connected)
                {
                    fsize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                }
                else
                {
                    if (ConnectFTP())
                    {
                        fsize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return false;
                    }
                }

                // Example: PrepSize 1048576 with a server size of 1048576 passes; a server size of
                // 1048000 fails with "File not exist in server." even though a file is there.
                if (fsize > 0 && PrepSize == fsize)
                    return true;
                else
                {
                    sync_Errormsg = "File not exist in server.";
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                string errmsg = ex.Message;
                sync_Errormsg = errmsg;
                WriteLogFile("Excp(TC_VerifyFileinServer()). -- Ex : " + errmsg, 0, 1);
                WriteLogFile("TC_VerifyFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("TC_VerifyFileinServer(). --> sFileName : " + sFileName, 0, 1);
                return false;
            }
        }

    }
}
