/*
 * Restores Exchange data for one catalog and unpacks and replays VSS plugin backups.
 * RestoreExch2010 takes one of two paths. When a redirect location is set, it moves an already
 * decompressed file into that folder as a .pst. Otherwise it configures the shared rExch2010
 * session and connects it, using the credentials that getExchDetails stores on Manager from the
 * registry. It then polls the session through the restore of one queued item, allowing one retry.
 * VssRestore extracts each plugin archive into a numbered temp folder, passes the folders to a VSS
 * session and reports progress on the queued Exchange item's SubStatus. Status lines reach the
 * form through Invoke and AddThreadStatus.
 */
using RBSysLibNet82;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Returns true when the run ended in an error, a cancellation or a failed connection, and
        /// false on success or when there was nothing to restore. strExch is only written to the
        /// log, and lngCatID picks the catalog whose queued Exchange item is processed.
        /// </summary>
        private bool RestoreExch2010(string strExch, long lngCatID)
        {
            string sResult = "";
            ArrayList filepath;
            ArrayList alItems2 = new ArrayList();
            string srv = null;
            string strUser = null;
            string Pswd = null;
            string exchDn = "1";
            string UNEncrypt = "false";
            bool bError = false;
            Manager.WriteLog("CALLING RestoreExch2010().." + strExch);
            bool bsExchDn = false;
            string sExchItem = "";
            bool bExch2010Restore = false;
            bool bsExch2010Redirect = false;
            bool bUseForce = false;

            // Any non-empty redirect location switches the whole method to the PST move branch, so
            // the live Exchange session is then neither created nor touched.
            if (!string.IsNullOrEmpty(Filters.EXCH_REDIRECT_LOCATION)) bsExch2010Redirect = true;

            Manager.WriteLog("Exch2010Redirect - " + bsExch2010Redirect.ToString());

            if (!bsExch2010Redirect)
            {
                try
                {
                    // rExch2010 is a field kept between calls. A newly created session clears
                    // gExch2010Connected so that the full connect branch below runs against it.
                    if (rExch2010 == null)
                    {
                        rExch2010 = new RBExch2010.session();
                        gExch2010Connected = false;
                    }

                    rExch2010.IsRestore = true;
                    rExch2010.RestoreLog = Manager.LogFile;
                }
                catch (Exception ex)
                {
                    // The method does not return here. Later steps that touch a null session throw
                    // inside their own try blocks and are caught there.
                    Manager.WriteLog("Error in creating Exchange Session: " + ex.Message, 0);
                    this.Invoke(new UpdateStatus(AddThreadStatus), "Error: " + ex.Message);
                    bExch2010Restore = true;
                    bError = true;
                }

                alItems2.Add(" ");

                Manager.WriteLog("ExchRestoreCount - " + Counters.ExchRestoreCount);
                // With a count of zero nothing is restored, bError stays false and the method
                // returns false.
                if (Counters.ExchRestoreCount > 0)
                {
                    Microsoft.Win32.RegistryKey rkey;
                    string strExchange;

                    Microsoft.Win32.RegistryKey rDLPKey = Microsoft.Win32.Registry.LocalMachine;

                    rkey = rDLPKey.OpenSubKey("Software\\Example Vendor\\Remote Backup\\Plugins\\Exchange Server");

                    try
                    {
                        // These values come from Manager fields filled by getExchDetails, so any
                        // decryption of the stored user name and password has already happened.
                        srv = Manager.ExchangeServerName;
                        strUser = Manager.ExchangeUsername;
                        Pswd = Manager.ExchangePassword;
                        bsExchDn = Manager.ExchangeExchDn;

                        if (!bsExchDn)
                        {
                            strUser = GetUSerNameforExch2010(strUser);
                        }

                        Manager.WriteLog("RestoreExch2010() => : bsExchDn : " + bsExchDn.ToString(), 3);
                        Manager.WriteLog("RestoreExch2010() => : strUser : " + strUser.ToString(), 3);

                        // Drops one trailing backslash, which GetUSerNameforExch2010 leaves when
                        // the name had no domain part ("admin" gives "admin.local\" and then
                        // "admin.local"). A null or empty name throws here or in the log line
                        // above. The catch only logs, so the connection attempt below still runs
                        // with the values assigned so far.
                        if ((strUser).Substring(strUser.Length - 1, 1) == @"\")
                        {
                            strUser = strUser.Substring(0, strUser.Length - 1);
                            Manager.WriteLog("RestoreExch2010() => : strUser(1) : " + strUser.ToString(), 3);
                        }

                    }

                    catch (Exception ex)
                    {
                        Manager.WriteLog("Error in reading Exchange Server Connection parameters: " + ex.Message, 0);
                    }

                    try
                    {
                        Manager.WriteLog("Exch2010Connected 1 - " + gExch2010Connected.ToString());

                        // The first connection fully configures the session and tests it. An
                        // already connected session only has the same settings reapplied and
                        // CheckTempShare called.
                        if (!gExch2010Connected)
                        {
                            this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "sMsg47", "Connecting to Exchange Server"));

                            rExch2010.ExchServerName = srv;
                            rExch2010.ExchUsername = strUser;
                            rExch2010.ExchPassword = Pswd;
                            strExchange = AppendBS(Preferences.TempPath) + @"Exchange Server";
                            rExch2010.ExchTemp = AppendBS(strExchange);
                            rExch2010.LogLevel = 2;
                            rExch2010.Version = "V11.3.0";

                            // Success is judged only by GetExchangeServers returning a non-empty
                            // string. An empty result counts as a failed connection, and the
                            // session's messages are logged.
                            string strTest = rExch2010.GetExchangeServers();
                            if (strTest != "") gExch2010Connected = true;
                            else
                            {
                                gExch2010Connected = false;
                                Manager.WriteLog("\n Error connecting to Exchange " + strExch + ": " + rExch2010.Messages(), 0);

                                // bLoadCustom selects the localised text from langfile. Otherwise
                                // the fixed English message is used.
                                if (bLoadCustom) sResult = getcultureText(langfile, "NGRestore", "sMsg48", "Error connecting to Exchange Server");
                                else sResult = "Error connecting to Exchange Server";

                                this.Invoke(new UpdateStatus(AddThreadStatus), sResult);
                                bExch2010Restore = true;
                                bError = true;
                            }
                        }
                        else
                        {
                            // Exceptions from re-applying settings to a connected session are
                            // swallowed, so gExch2010Connected stays true and the restore still
                            // proceeds.
                            try
                            {
                                rExch2010.ExchServerName = srv;
                                rExch2010.ExchUsername = strUser;
                                rExch2010.ExchPassword = Pswd;
                                strExchange = AppendBS(Preferences.TempPath) + @"Exchange Server";
                                rExch2010.ExchTemp = AppendBS(strExchange);
                                rExch2010.LogLevel = 2;
                                rExch2010.Version = "V11.3.0";
                                rExch2010.CheckTempShare();
                            }
                            catch (Exception ex) { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("\n Error: " + ex.Message, 0);
                        this.Invoke(new UpdateStatus(AddThreadStatus), "Error: " + ex.Message);
                        bExch2010Restore = true;
                        bError = true;
                    }

                    Manager.WriteLog("Exch2010Connected 2 - " + gExch2010Connected.ToString());

                    // Items are processed only when the session is connected. Otherwise the else
                    // branch below marks the run as failed.
                    if (gExch2010Connected)
                    {
                        this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "sMsg47", "Connected to Exchange Server"));
                        AddStatus(string.Empty);

                        //get items to restore
                        RestoreList item = cRestoreList.FirstOrDefault(obj => obj.Plugin == "Exchange Server" && obj.CatID == lngCatID && obj.EXCH_STAGE == 0 && obj.EXCH_STAGE != 4);

                        // Only the first Exchange Server item of this catalog still at stage 0 is
                        // taken, so one call restores at most one item. Stages used here are 1
                        // while running, 4 on success and 5 on failure.
                        if (item != null && item.EXCH_STAGE != 4)
                        {
                            // bRetryEXCH allows exactly one retry for the item. The first
                            // cancellation, restore error or unsuccessful finish restarts the
                            // loop. The second one either marks the item failed or returns at
                            // once.
                            bool bRetryEXCH = false;
                            // The loop body runs once and ends at the break at its bottom. Only a
                            // continue from the retry logic runs it again, and the item is then
                            // set back to stage 1 and restarted.
                            while (true)
                            {
                                Filters.EXCHRESTORE_IN_PROGRESS = true;
                                AddStatus("");
                                item.EXCH_STAGE = 1;
                                sExchItem = item.Filename;

                                Manager.WriteLog("Restore Exchange Item : " + sExchItem, 1);

                                string sSituationObject = sExchItem;
                                try {
                                    string strBackupFolder = GetFilePath(sExchItem);

                                    filepath = new ArrayList();
                                    // Cuts the item's folder down to a path relative to the
                                    // backup. For example, Filename "D:\R\Exchange
                                    // Server\MailBoxes\john\Inbox\a.msg" gives folder
                                    // "D:\R\Exchange Server\MailBoxes\john\Inbox", and this
                                    // becomes "Exchange Server\MailBoxes\john\Inbox". Without the
                                    // marker, sExchItem keeps the full Filename, and any exception
                                    // here is ignored.
                                    string[] Arrchk = strBackupFolder.Split(new string[] { "\\Exchange Server\\MailBoxes\\" }, StringSplitOptions.None);

                                    if (Arrchk != null)
                                        if (Arrchk.Length != 0)
                                            if (Arrchk.Length > 1){
                                                    string sTemp = Arrchk[1].ToString();
                                                    sTemp = "Exchange Server\\MailBoxes\\" + sTemp;
                                                    sExchItem = sTemp;
                                                    Manager.WriteLog("Restore Exchange Item(updated) : " + sExchItem);
                                            }
                                    }
                                    catch (Exception ex) { }

                                Manager.WriteLog("TempPath(1) : " + Preferences.TempPath.ToString());
                                Manager.WriteLog("sExchItem : " + sExchItem.ToString());

                                string sCurItem = "";
                                // Builds the local temp path of the item. With TempPath "C:\Tmp\"
                                // and the item above, the result is "C:\Tmp\Exchange
                                // Server\Exchange Server\MailBoxes\john\Inbox", which the Replace
                                // collapses to "C:\Tmp\Exchange Server\MailBoxes\john\Inbox". If
                                // sExchItem is still an absolute path, Path.Combine returns it
                                // unchanged.
                                if (sExchItem.Contains(@"Exchange Server\Exchange Server")) sCurItem = System.IO.Path.Combine(Manager.AppendBS(Preferences.TempPath), sExchItem);
                                else sCurItem = System.IO.Path.Combine(Manager.AppendBS(Preferences.TempPath) + @"Exchange Server", sExchItem);

                                sCurItem = sCurItem.Replace(@"Exchange Server\Exchange Server", @"Exchange Server");

                                Manager.WriteLog("Item path(2) : " + sCurItem);

                                this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "sMsg51", "Updating") + " " + sExchItem);
                                
                                try
                                {
                                    Manager.WriteLog("sExchItem  => " + sExchItem);
                                    Manager.WriteLog("sCurItem   => " + sCurItem);
                                    string strFilename = Delimon.Win32.IO.Path.GetFileName(item.Filename);

                                    Manager.WriteLog("Filename   => " + strFilename);
                                    Manager.WriteLog("Calling StartRestore()..");

                                    // The session receives the relative item path, the local temp
                                    // path and the bare file name. Its progress is then watched
                                    // through isRestoreRunning, with a Do_While_Delay(1000) before
                                    // and between polls.
                                    rExch2010.StartRestore(sExchItem, sCurItem, strFilename);

                                    Do_While_Delay(1000);
                                    Manager.WriteLog("Phase - 1");
                                    bool bRestart = false;
                                    while (rExch2010.isRestoreRunning())
                                    {
                                        Manager.WriteLog("Phase - 2");
                                        Do_While_Delay(1000);

                                        // The first cancellation leaves the poll and restarts the
                                        // same item. The second returns true at once with
                                        // EXCH_RESTORE_IN_PROGRESS cleared, leaving the item at
                                        // stage 1.
                                        if (Manager.ProcessCancelled)
                                        {
                                            if (!bRetryEXCH) {
                                                bRetryEXCH = true;
                                                bRestart = true;
                                                break;
                                            }

                                            else
                                            {
                                                Manager.WriteLog("Phase - 3 => ProcessCancelled => " + strFilename);

                                                this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "sMsg52", "Restore Cancelled"));
                                                Filters.EXCHRESTORE_IN_PROGRESS = false;
                                                bExch2010Restore = true;
                                                return bExch2010Restore;
                                            }
                                        }

                                        // The first reported error restarts the item. The second
                                        // marks it stage 5 and resets hasRestoreErrors, then keeps
                                        // polling until the session stops. Afterwards
                                        // isRestoreSucessful decides the final status, so a later
                                        // unsuccessful result fails the item again in the else
                                        // branch below and ends the loop.
                                        if (rExch2010.hasRestoreErrors)
                                        {
                                            if (!bRetryEXCH) {
                                                bRetryEXCH = true;
                                                bRestart = true;
                                                break;
                                            }
                                            else
                                            {
                                                Manager.WriteLog("Phase - 4 => hasRestoreErrors => " + strFilename);

                                                item.EXCH_STATUS = "Exchange Server Folder Restore Failed, Path(" + sExchItem + ") Reason: " + rExch2010.sessionerror();
                                                item.EXCH_STAGE = 5;

                                                this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "lblHeader", "Update Failed,") + " " + sExchItem);
                                                Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + sExchItem + ") Reason: " + rExch2010.sessionerror(), 0);
                                                Filters.EXCHRESTORE_IN_PROGRESS = false;
                                                bError = true;
                                                rExch2010.hasRestoreErrors = false;
                                                bExch2010Restore = true;
                                            }
                                        }
                                    }

                                    // A restart goes back to the top of the while loop, which
                                    // calls StartRestore again for the same item.
                                    if (bRestart) continue;

                                    Manager.WriteLog("Phase - 5");

                                    // Success sets stage 4 and clears bError. This also clears an
                                    // error recorded earlier in this call, for example from
                                    // creating the session, so the method then returns false.
                                    if (rExch2010.isRestoreSucessful())
                                    {
                                        Manager.WriteLog("Phase - 6 => Success => " + strFilename);
                                        item.EXCH_STATUS = "Exchange Server Folder Restore Finished Successfully.";
                                        item.EXCH_STAGE = 4;

                                        this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "sMsg54", "Update Successful, ") + sExchItem);
                                        Filters.EXCHRESTORE_IN_PROGRESS = false;
                                        bError = false;
                                        rExch2010.hasRestoreErrors = false;
                                    }
                                    else
                                    {
                                        // A finish that is not successful and not yet retried runs
                                        // the item once more via continue. A second such finish
                                        // records stage 5 with the session error and leaves
                                        // hasRestoreErrors set to true.
                                        if (!bRetryEXCH) {
                                            bRetryEXCH = true;
                                            continue;
                                        }
                                        else
                                        {
                                            Manager.WriteLog("Phase - 7 => Failed => " + strFilename);
                                            item.EXCH_STATUS = "Exchange Server Folder Restore Failed, Path(" + sExchItem + ") Reason: " + rExch2010.sessionerror();
                                            item.EXCH_STAGE = 5;

                                            this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "lblHeader", "Update Failed,") + " " + sExchItem);
                                            Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + sExchItem + ") Reason: " + rExch2010.sessionerror(), 0);
                                            Filters.EXCHRESTORE_IN_PROGRESS = false;
                                            bError = true;
                                            rExch2010.hasRestoreErrors = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception during the restore reports the message, marks
                                    // the run as failed and falls through to the break, so the
                                    // item is not retried.
                                    if (bLoadCustom) this.Invoke(new UpdateStatus(AddThreadStatus), getcultureText(langfile, "NGRestore", "sMsg55", "Error in Updating Exchange Objects,Error:") + " " + ex.Message);
                                    else this.Invoke(new UpdateStatus(AddThreadStatus), "Error in Updating Exchange Objects,Error: " + ex.Message);
                                    Filters.EXCHRESTORE_IN_PROGRESS = false;
                                    bError = true;
                                }

                                break;
                            }
                        }
                    }
                    else
                    {
                        Manager.WriteLog("\n Error: Error connecting to Exchange Server", 0);
                        this.Invoke(new UpdateStatus(AddThreadStatus), "Error: Error connecting to Exchange Server");
                        bError = true;
                    }
                }
            }
            else
            {
                Manager.WriteLog("ExchRestoreCount : " + Counters.ExchRestoreCount);
                if (Counters.ExchRestoreCount > 0)
                {
                    try
                    {
                        string sExchPath = "";

                        if (bLoadCustom) sResult = getcultureText(langfile, "NGRestore", "sMsg56", "Restoring Exchange data to PST format");
                        else sResult = "Restoring Exchange data to PST format";

                        this.Invoke(new UpdateStatus(AddThreadStatus), sResult);

                        // Unlike the session branch, this picks the catalog's first Exchange
                        // Server item at any stage other than 4, including failed ones. If there
                        // is none, item is null, and reading its stage throws into the silent
                        // outer catch, so the method returns false.
                        RestoreList item = cRestoreList.FirstOrDefault(obj => obj.Plugin == "Exchange Server" && obj.EXCH_STAGE != 4 && obj.CatID == lngCatID);

                        if (item.EXCH_STAGE != 4)
                        {
                            try
                            {
                                sExchPath = item.Filename;

                                Manager.WriteLog("File                   : " + item.File);
                                Manager.WriteLog("OrigName               : " + item.OrigName);
                                Manager.WriteLog("DCMP_DEST              : " + item.DCMP_DEST);
                                Manager.WriteLog("EXCH_REDIRECT_LOCATION : " + Filters.EXCH_REDIRECT_LOCATION);
                                Manager.WriteLog("EXCH_STAGE             : " + item.EXCH_STAGE);

                                // DCMP_DEST is the file that gets moved. If it does not exist, the
                                // item stays unrestored and the run counts as failed.
                                if (Delimon.Win32.IO.File.Exists(item.DCMP_DEST))
                                {
                                    // By default the target is the redirect folder plus File plus
                                    // ".pst". If OrigName contains File, the tail of OrigName from
                                    // the first occurrence of File is used instead, with ".rbexag"
                                    // turned into ".pst". For example, redirect "E:\PST", File
                                    // "john" and OrigName "X:\Mail\john.rbexag" give
                                    // "E:\PST\john.pst". OrigName "X:\john\d\john.rbexag" gives
                                    // "E:\PST\john\d\john.pst".
                                    string strPSTPath = AppendBS(Filters.EXCH_REDIRECT_LOCATION) + item.File + ".pst";

                                    if (item.OrigName.Contains(item.File))
                                    {
                                        strPSTPath = AppendBS(Filters.EXCH_REDIRECT_LOCATION) + item.OrigName.Substring(item.OrigName.IndexOf(item.File));
                                        strPSTPath = strPSTPath.Replace(".rbexag", ".pst");
                                    }

                                    Manager.WriteLog("sDestinationPath       : " + strPSTPath);
                                    Manager.WriteLog("Directory.Exists       : " + Delimon.Win32.IO.Path.GetDirectoryName(strPSTPath));

                                    try
                                    {
                                        // The move only happens when the target folder check
                                        // passes. Otherwise bError is set.
                                        if (check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(strPSTPath)))
                                        {
                                            Delimon.Win32.IO.File.Move(item.DCMP_DEST, strPSTPath);
                                            // Success is judged by the file now existing at the
                                            // destination, not only by Move returning. Only then
                                            // does the item reach stage 4.
                                            if (Delimon.Win32.IO.File.Exists(strPSTPath))
                                            {
                                                item.EXCH_STATUS = "Restored Successfully to PST format.";
                                                item.EXCH_STAGE = 4;
                                                bError = false;
                                            }
                                            else
                                            {
                                                bError = true;
                                            }
                                        }
                                        else
                                        {
                                            bError = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(PST format) " + ex.Message.ToString(), 0);
                                        bError = true;
                                    }
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist => " + item.DCMP_DEST, 0);
                                    bError = true;
                                }
                            }
                            catch (Exception ex) { Manager.WriteLog("Excp(PST format) " + ex.Message.ToString(), 0); }
                        }
                    }
                    catch (Exception ex) { }
                }
            }

            // The result follows bError alone. A cancellation is the only path that returns true
            // without it, through the early return inside the poll loop.
            if (bError) bExch2010Restore = true;
            else bExch2010Restore = false;

            return bExch2010Restore;
        }


        public string GetUSerNameforExch2010(string UserName)
        {
            Manager.WriteLog("calling GetUSerNameforExch2010()");
            Manager.WriteLog("calling GetUSerNameforExch2010() => UserName : " + UserName);
            string strExchUserDECNAME = null;
            strExchUserDECNAME = UserName;

            string[] aryUserName = null;
            aryUserName = strExchUserDECNAME.Split('\\');

            int i = 0;
            string strDomain = null;
            string strUser = null;
            for (i = aryUserName.GetLowerBound(0); i <= aryUserName.GetUpperBound(0); i++)
            {
                if (i == 0)
                {
                    strDomain = aryUserName[0];
                    // Any ".local" is removed first and added back further down when needed, so
                    // the domain never ends up with it twice.
                    strDomain = strDomain.ToLower().Replace(".local", "");
                    if (strDomain.IndexOf(".local", 0) + 1 != 0)
                    {
                        strDomain = strDomain.ToLower().Replace(".local", "");
                        strDomain = strDomain + ".local";
                    }
                    else
                    {
                        // The suffix tests match anywhere in the domain text. For example,
                        // "ex.cable" contains ".ca" and is therefore kept without ".local".
                        if (strDomain.IndexOf(".com", 0) + 1 != 0)
                        {

                        }
                        else if (strDomain.IndexOf(".co.", 0) + 1 != 0)
                        {

                        }
                        else if (strDomain.IndexOf(".se", 0) + 1 != 0)
                        {

                        }
                        else if (strDomain.IndexOf(".net", 0) + 1 != 0)
                        {

                        }
                        else if (strDomain.IndexOf(".au", 0) + 1 != 0)
                        {

                        }
                        else if (strDomain.IndexOf(".ca", 0) + 1 != 0)
                        {

                        }
                        else
                        {
                            strDomain = strDomain.ToLower().Replace(".local", "");
                            strDomain = strDomain + ".local";
                        }
                    }
                }

                if (i == 1)
                {
                    strUser = aryUserName[1];
                }
            }

            Manager.WriteLog("RestoreExch2010() => strDomain : " + strDomain);
            Manager.WriteLog("RestoreExch2010() => strUser : " + strUser);

            strExchUserDECNAME = strDomain + @"\" + strUser;

            return strExchUserDECNAME;
        }

        /// <summary>
        /// Returns the directory part of the path. The result is an empty string for null or empty
        /// input, and also when GetDirectoryName throws, in which case the exception is logged.
        /// </summary>
        public static string GetFilePath(string sFilePath)
        {
            string sDirectoryName = "";
            try
            {
                if (!string.IsNullOrEmpty(sFilePath))
                {
                    sDirectoryName = Delimon.Win32.IO.Path.GetDirectoryName(sFilePath);
                }
                else
                {
                    Manager.WriteLog("GetFilePath() => FilePath is empty or null");
                }
            }
            catch (Exception excp)
            {
                Manager.WriteLog("Excp(GetFilePath()) - Ex : " + excp.Message.ToString());
                Manager.WriteLog("GetFilePath() => sFilePath : " + sFilePath.ToString());
            }

            return sDirectoryName;
        }
        
        /// <summary>
        /// Loads the Exchange connection settings from the registry into Manager fields that
        /// RestoreExch2010 reads later. Server name, password and the version flags are reset
        /// first. ExchangeUsername is not reset, so when the stored user name is empty and
        /// UNEncrypt is not "true", a value from an earlier call remains. Any exception ends the
        /// reading silently, keeping whatever was assigned so far.
        /// </summary>
        private void getExchDetails()
        {
            string sResult = "";

            try
            {
                Manager.WriteLog("Calling getExchDetails()..");
                Manager.ExchangeServerName = "";
                Manager.ExchangePassword = "";
                
                string strExchUser = "";
                string strExchPassword = "";
                string strUserEncrypt = "";
                string strEncMethod = "";

                Manager.ExchangeExchDn = false;
                Manager.Exch2007 = false;
                Manager.Exch2010 = false;
                Manager.Exch2013 = false;
                Manager.Exch2016 = false;

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "ServerName", ""));
                if (!string.IsNullOrEmpty(sResult.ToString())) Manager.ExchangeServerName = sResult.ToString();

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "UNEncrypt", ""));
                if (!string.IsNullOrEmpty(sResult.ToString())) strUserEncrypt = sResult.ToString();

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "Username", ""));
                if (!string.IsNullOrEmpty(sResult.ToString())) strExchUser = sResult.ToString();

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "Password", ""));
                if (!string.IsNullOrEmpty(sResult.ToString())) strExchPassword = sResult.ToString();

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "DExchDn", "false"));
                // A flag becomes true only when the stored text is "true" in any case. Any other
                // value leaves the reset value false.
                if (!string.IsNullOrEmpty(sResult.ToString())) if (sResult.ToString().ToLower() == "true") Manager.ExchangeExchDn = true;

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "EncryptionMethod", ""));
                if (!string.IsNullOrEmpty(sResult.ToString())) strEncMethod = sResult.ToString();

                // A UNEncrypt value of "true" means the user name and password are used exactly as
                // stored. Otherwise both are decrypted, but only when a user name is present.
                // EncryptionMethod "1" selects StringDecrypt, and any other value selects
                // DecryptString.
                if (strUserEncrypt.ToLower() == "true".ToLower())
                {
                    Manager.ExchangeUsername = strExchUser;
                    Manager.ExchangePassword = strExchPassword;
                }
                else
                {
                    if (!string.IsNullOrEmpty(strExchUser))
                    {
                        if (strEncMethod == "1")
                        {
                            Manager.ExchangeUsername = StringDecrypt(strExchUser);
                            Manager.ExchangePassword = StringDecrypt(strExchPassword);
                        }
                        else
                        {
                            Manager.ExchangeUsername = DecryptString(strExchUser);
                            Manager.ExchangePassword = DecryptString(strExchPassword);
                        }
                    }
                }

                // The "64Bit" value sets Manager.Exch2007, and it also controls whether Domain,
                // FQDN and RestoreOverwrite are read at all. When it is false, those three fields
                // keep their earlier values.
                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "64Bit", "false"));
                if (!string.IsNullOrEmpty(sResult.ToString())) if (sResult.ToString().ToLower() == "true") Manager.Exch2007 = true;

                if (Manager.Exch2007)
                {
                    Manager.Exchange_Domain = "";
                    sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "Domain", ""));
                    if (!string.IsNullOrEmpty(sResult.ToString())) Manager.Exchange_Domain = sResult.ToString();

                    Manager.Exchange_FQDN = "";
                    sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "FQDN", ""));
                    if (!string.IsNullOrEmpty(sResult.ToString())) Manager.Exchange_FQDN = sResult.ToString();

                    Manager.Exch2007_Overwrite = false;
                    sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "RestoreOverwrite", "false"));
                    if (!string.IsNullOrEmpty(sResult.ToString())) if (sResult.ToString().ToLower() == "true") Manager.Exch2007_Overwrite = true;
                }

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "exch2010", "false"));
                if (!string.IsNullOrEmpty(sResult.ToString())) if (sResult.ToString().ToLower() == "true") Manager.Exch2010 = true;

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "exch2013", "false"));
                if (!string.IsNullOrEmpty(sResult.ToString())) if (sResult.ToString().ToLower() == "true") Manager.Exch2013 = true;

                sResult = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "exch2016", "false"));
                if (!string.IsNullOrEmpty(sResult.ToString())) if (sResult.ToString().ToLower() == "true") Manager.Exch2016 = true;

                Manager.WriteLog("Username: " + Manager.ExchangeUsername, 3);
                Manager.WriteLog("EncMethod: " + strEncMethod, 3);
                Manager.WriteLog("sUNEncrypt: " + strUserEncrypt, 3);
                Manager.WriteLog("ExchDN: " + Manager.ExchangeExchDn.ToString(), 3);
                Manager.WriteLog("Exch2016: " + Manager.Exch2016.ToString(), 3);
                Manager.WriteLog("Exch2013: " + Manager.Exch2013.ToString(), 3);
                Manager.WriteLog("Exch2010: " + Manager.Exch2010.ToString(), 3);
                Manager.WriteLog("Exch2007: " + Manager.Exch2007.ToString(), 3);
                Manager.WriteLog("Redirect Loc: " + Filters.EXCH_REDIRECT_LOCATION, 3);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// An empty input returns "" without calling the crypto library. If stringDecrypt throws,
        /// sResult is still "", so the error is always logged and "" is returned.
        /// </summary>
        public string StringDecrypt(string sIn)
        {
            string sResult = "";
            try
            {
                cCryptoSys rCrypto = new cCryptoSys();
                if (sIn == "") sResult = ""; else sResult = rCrypto.stringDecrypt(sIn, "");
            }
            catch (Exception ex)
            {
                if (sResult == null || sResult == "")
                {
                    Manager.WriteLog("Error in decryption, Error Information: " + ex.Message.ToString(), 0);
                }
            }

            return sResult;
        }

        private void RestoreExch2007()
        {
            ArrayList filepath;
            ArrayList alItems = new ArrayList();

            bool gExchConnected = false;
            int count = 0;
            bool bExchCancelled = false;
            bool bError = false;

            string sResult = "";

            try
            {
                Manager.WriteLog("CALLING RestoreExch2007()..");

                bool bReset = false;
                bool bResult = false;
                bool bOverride = true;

                if (gExchConnected) bResult = true;
                else bResult = false;

                bOverride = false;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Target of the UpdateStatus delegate passed to Invoke, so that AddStatus runs on the
        /// form's thread when a restore method reports progress.
        /// </summary>
        public void AddThreadStatus(string strStatus)
        {
            AddStatus(strStatus);
        }

        private void Add_PlugIns()
        {
            ArrayList alItems;
        }

        /// <summary>
        /// Returns the result of PerformRestore, or false when unpacking fails. Progress and errors
        /// are written to the SubStatus of the first Exchange Server item not at stage 4, in any
        /// catalog. A null item is tolerated and simply gets no status.
        /// </summary>
        private bool VssRestore(string sPlugin, string sPluginFolder, ArrayList sFiles)
        {
            string sPath = null; 
            string result = "";
            bool bResult = false;
            Xceed.Zip.ZipArchive mxz;
            int cnt = 0;
            ArrayList alUNZipFiles = new ArrayList();
            string[] sArrStr;
            string sExclComponent = "";
            string sWriter = null;

            bool bFilterExchangeSQL = false;

            VssLibrary.Session rRestoreObj= new VssLibrary.Session();

            RestoreList item = cRestoreList.FirstOrDefault(obj => obj.Plugin == "Exchange Server" && obj.EXCH_STAGE != 4);

            if (item != null) item.SubStatus = "UnPacking " + sPlugin + " Files...";

            Xceed.FileSystem.DiskFolder dfDest;

            try
            {
                foreach (PluginItem s in sFiles)
                {
                    cnt += 1;

                    // Each archive gets its own numbered folder. With AppendBS giving "C:\Tmp\"
                    // and "ExVSS\", the second archive of plugin folder "ExVSS" extracts to
                    // "C:\Tmp\ExVSS\ExVSS\2".
                    sPath = AppendBS(Preferences.TempPath) + @"" + sPluginFolder + "\\" + AppendBS(sPluginFolder) + cnt.ToString();

                    if (!System.IO.Directory.Exists(sPath)) System.IO.Directory.CreateDirectory(sPath);

                    mxz = new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(s.Filename));
                    dfDest = new Xceed.FileSystem.DiskFolder(sPath);
                    mxz.CopyFilesTo(dfDest, true, true, null);

                    // The extraction folder is recorded on the item because AddtoRestoreList uses
                    // it below and the success path deletes it afterwards.
                    s.Folder = sPath;

                    Manager.WriteLog("DELETING : " + s.Filename, 0);
                    // The archive is deleted right after extraction. If a later archive fails, the
                    // earlier ones are already gone while their folders remain.
                    System.IO.File.Delete(s.Filename);
                }
            }
            catch (Exception ex)
            {
                if (item != null) item.SubStatus = "Error in unpacking " + sPlugin + " Files, Error: " + ex.Message;
                
                return false;
            }

            if (item != null) item.SubStatus = "Restoring " + sPlugin + "..";

            try
            {
                // This only ever sets Manager.Exch2007 to true and never clears it.
                result = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER, "64Bit", "false"));
                if (!string.IsNullOrEmpty(result.ToString())) if (result.ToString().ToLower() == "true") Manager.Exch2007 = true;
            }
            catch (Exception ex) { }

            try
            {
                // The writer id and the exclusion list come from the plugin's own registry key.
                // The list is split on ';', so "*.chk;*.log" yields two patterns. When the list is
                // empty or reading fails, both Exchange plugins default to "*.chk" and other
                // plugins to a single empty pattern.
                result = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_PLUGINS + sPluginFolder, "WriterId", ""));
                if (!string.IsNullOrEmpty(result.ToString())) sWriter = result.ToString();

                result = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_PLUGINS + sPluginFolder, "ExIncrComponent", ""));
                if (!string.IsNullOrEmpty(result.ToString())) sExclComponent = result.ToString();

                if (sExclComponent != null && sExclComponent != "") sArrStr = sExclComponent.Split(new char[] { ';' });
                else
                {
                    sArrStr = new string[1];
                    if (sPlugin == "Exchange Server(VSS)") sArrStr[0] = "*.chk";
                    else if (sPlugin == "Exchange Server-Database Level") sArrStr[0] = "*.chk";
                    else sArrStr[0] = "";
                }
            }
            catch (Exception ex)
            {
                sArrStr = new string[1];
                if (sPlugin == "Exchange Server(VSS)") sArrStr[0] = "*.chk";
                else if (sPlugin == "Exchange Server-Database Level") sArrStr[0] = "*.chk";
                else sArrStr[0] = "";
            }

            if (bFilterExchangeSQL)
            {
            }
            else
            {
                // Every extracted folder is queued with its backup type and component settings,
                // and the restore then runs once for the writer with the exclusion patterns.
                foreach (PluginItem ss in sFiles)
                {
                    rRestoreObj.AddtoRestoreList(ss.Folder, ss.BackupType, ss.HasMoreRestore, ss.ComponentMode);
                }

                bResult = rRestoreObj.PerformRestore(sWriter,sArrStr);
            }

            if (bResult)
            {
                // On success, ForceFull is set to "true" under the Exchange VSS key and every
                // extraction folder is removed. Failures in either step are ignored and do not
                // change the result.
                if (item != null) item.SubStatus = sPlugin + " restore finished successfully.";
                
                try
                {
                    SetRegKeyValue(RKey.REMOTE_BACKUP_EXCHANGE_SERVER_VSS, "ForceFull", "true");
                }
                catch (Exception ex) { }

                try
                {
                    foreach (PluginItem ss in sFiles)
                    {
                        Manager.WriteLog("DELETING : " + ss.Folder);
                        System.IO.Directory.Delete(ss.Folder, true);
                    }
                }
                catch (Exception ex) { }
            }
            else if (item != null) item.SubStatus = sPlugin + " restore failed. Error: " + rRestoreObj.GetSessionError() + ".Check the EventLog for more information.";

            return bResult;
        }
    }
}
