/*
 * Removes backed-up data from a remote server through TransferLibrary. Sync_FTP first configures
 * the transfer object from DBConn, from registry values read by GetRegKeyValue and from a
 * connection-details table. That table is fetched once and reused across calls on the same
 * instance. The method then deletes either a whole folder or one stored file; a file with a
 * nonzero prepared size is deleted only after a verify call succeeds. It reports success as a
 * boolean, logging each step and turning any exception into false.
 */
using Microsoft.Win32;
using System;


using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using VelreVel;

namespace CalreNor
{
    public class FTPClient
    {  
        /// <summary>
        /// Created with the instance and reused by every Sync_FTP call, so settings from one call
        /// persist into the next unless overwritten.
        /// </summary>
        private TransferLibrary objTransfer = new TransferLibrary();
        /// <summary>
        /// Starts as an empty table, so the first Sync_FTP call always loads the details; later
        /// calls reload only while it is still null or empty.
        /// </summary>
        private DataTable objFTPDetails = new DataTable();
        private string gsTemPath = "";
        private string gsClientPath = "";
        protected LogWriter log;
        /// <summary>
        /// check path is ends with BS or not
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static String AppendBS(string s)
        {
            // Adds a trailing backslash only when one is absent, so "C:\Data" becomes "C:\Data\"
            // and "C:\Data\" is returned as is.
            if (!s.EndsWith("\\")) { s += "\\"; }
            return s;
        }

        /// <summary>
        /// fetch values from registry
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="Key"></param>
        /// <param name="sDefault"></param>
        /// <returns></returns>
        public string GetRegKeyValue(string Path, string Key, string sDefault = "")
        {
            string sRtn = "";
            try
            {
                
                // Reads HKLM\SOFTWARE\<Path> first and, if that yields an empty result, the
                // Wow6432Node view, where 32-bit applications' keys live on 64-bit Windows. A
                // non-empty sDefault would already be returned by the first read, so the second
                // view is tried only with an empty default, as in every call here.
                sRtn = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, sDefault);
                if ((string.IsNullOrEmpty(sRtn)) || (sRtn == null))
                    sRtn = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, sDefault);
            }
            catch (Exception) { sRtn = ""; }
            return sRtn;
        }

        public static string ReadRegistry(RegistryKey node, string nodepath, string keyname, string sDefault)
        {
            string RetVal = "";
            try
            {
                
                    // If the subkey is missing, OpenSubKey returns null and GetValue throws; the
                    // catch turns that and any other failure into "", which the next line replaces
                    // with sDefault. A missing value under an existing key also gives "" through
                    // Convert.ToString(null).
                    RegistryKey objParent = node.OpenSubKey(nodepath);
                    RetVal = Convert.ToString(objParent.GetValue(keyname));
            }
            catch { RetVal = ""; }
            if (string.IsNullOrEmpty(RetVal)) RetVal = sDefault;
            return RetVal;
        }

        public bool Sync_FTP(string sSubFolder, string sStoreName, Int64 PrepSize, bool Del_FTP_Dir = false)
        {
            #region

            try
            {
                log = new LogWriter();
                gsClientPath = "";
                log.WriteLog("calling Sync_FTP()...", 0, 0, "SP");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                {
                    // With no database path set, the client folder comes from the ClientDB
                    // registry value; otherwise DB_Path is used as is.
                    gsClientPath = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ClientDB", "");
                }
                else
                    gsClientPath = DBConn.DB_Path;
                  #region TransferLibrary

                if(objTransfer == null) { log.WriteLog("objTransfer : null", 0, 0, "SP");
                    objTransfer = new TransferLibrary(); }
                objTransfer.MDBPath = AppendBS(gsClientPath);
                objTransfer.MDBName = "backup.mdb";
                objTransfer.LogLevel = Convert.ToInt32(0);
                objTransfer.Version = RKey.SVERSION.ToString();

                //Database properties
                objTransfer.DBType = DBConn.DB_Type;
                log.WriteLog("DBConn.DB_Type - " + DBConn.DB_Type, 0, 0, "SP");
                // For DB_Type 1, the server, user and password are read from the registry and
                // stored both in DBConn's shared statics and on the transfer object. The
                // ConnectionString built here uses integrated security with the database name from
                // DB_Name_SQL.
                if (DBConn.DB_Type == 1)
                {
                    DBConn.DB_Server = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBServer", "");
                    DBConn.DB_User = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBUser", "");
                    DBConn.DB_Pass = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBPass", "");
                    DBConn.ConnectionString = "Server=" + DBConn.DB_Server + ";Integrated security=SSPI;database=" + DBConn.DB_Name_SQL;

                    objTransfer.SQLServerName = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBServer", "");
                    objTransfer.SQLDBName = DBConn.DB_Name_SQL;
                    objTransfer.SQLUserName = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBUser", "");
                    objTransfer.SQLPassword = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBPass", "");
                }

                objTransfer.Timeout = Convert.ToInt32(0);
                // Caches the details across calls: once the table has rows it is not fetched
                // again, so later changes to the stored details are not seen by this instance.
                if ((objFTPDetails == null) || (objFTPDetails.Rows.Count == 0)) //get objFTPDetails only once
                {
                    objFTPDetails = objTransfer.GetFTPDetails();
                }
                if ((objFTPDetails != null ) && (objFTPDetails.Rows.Count > 0)) //if record exists
                {
                    // Only the first row is used. The URL, login, password and group columns go
                    // through DecryptString, while the port and temp path are taken as stored. If
                    // no row exists, these properties keep whatever an earlier call set.
                    objTransfer.serverURL = objTransfer.DecryptString(objFTPDetails.Rows[0]["ServerURL"].ToString());
                    objTransfer.ServerPort = objFTPDetails.Rows[0]["FTPPort"].ToString();
                    objTransfer.Username = objTransfer.DecryptString(objFTPDetails.Rows[0]["FTPLogin"].ToString());
                    objTransfer.Password = objTransfer.DecryptString(objFTPDetails.Rows[0]["FTPPassword"].ToString());
                    objTransfer.AccountGroup = objTransfer.DecryptString(objFTPDetails.Rows[0]["Authentication"].ToString());
                    gsTemPath = AppendBS(objFTPDetails.Rows[0]["TempPath"].ToString()) + "Cache\\";
                }
                objTransfer.bUsePassive = true;
                objTransfer.ST_LoginRcdID = Convert.ToString(0);
                objTransfer.ST_AltSerialNo = Convert.ToString(GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "AltSer", ""));
                objTransfer.bOverrideHS = false;

                objTransfer.ST_LOGFolder = RKey.LOGFolder;
                objTransfer.ST_EnableTrace = false;
                objTransfer.ST_LogSize = (long)RKey.LOG_SIZE;

                log.WriteLog("Server URL : " + objTransfer.serverURL, 0, 0, "SP");
                log.WriteLog("Server PORT: " + objTransfer.ServerPort, 0, 0, "SP");
                log.WriteLog("Username   : " + objTransfer.Username, 0, 0, "SP");
                // The password is logged only as asterisks, or as nothing when it is empty.
                log.WriteLog("Password   : " + (string.IsNullOrEmpty(objTransfer.Password) ? "" : "********"), 0, 0, "SP");
                log.WriteLog("Acct Group : " + objTransfer.AccountGroup, 0, 0, "SP");
                log.WriteLog("SubFolder  : " + sSubFolder, 0, 0, "SP");
                log.WriteLog("Filename   : " + sStoreName, 0, 0, "SP");
                log.WriteLog("PrepSize   : " + PrepSize, 0, 0, "SP");

                #endregion
                     bool bPurgeSuccess = false;      
                // Three outcomes are chosen in order. Del_FTP_Dir removes the whole subfolder.
                // Otherwise, a PrepSize of 0 deletes the file without checking it, and any other
                // size calls the verify step first and deletes only when it returns true.
                if(Del_FTP_Dir)
                {
                    if(objTransfer.sync_DeleteFolderinServer(sSubFolder) == true)
                    {
                        log.WriteLog("Folder purged successfully : " +  sSubFolder, 0, 0, "SP");
                        bPurgeSuccess = true;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(objTransfer.sync_Errormsg)) log.WriteLog(objTransfer.sync_Errormsg,0,0,"SP");
                        bPurgeSuccess = false;
                    }
                }
                else
                {
                    if (PrepSize == 0)
                    {
                        if (objTransfer.sync_DeleteFileinServer(sSubFolder, sStoreName) == true)
                        {
                            log.WriteLog("File purged successfully : " + sStoreName, 0, 0, "SP");                            
                            bPurgeSuccess = true;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(objTransfer.sync_Errormsg)) log.WriteLog(objTransfer.sync_Errormsg, 0, 0, "SP");
                            bPurgeSuccess = false;
                        }
                    }
                    else
                    {
                         // When the verify call returns false, no delete is attempted and the
                         // method returns false with the library's error message logged if one is
                         // set.
                         if (objTransfer.sync_VerifyFileinServer(sSubFolder, sStoreName,PrepSize) == true) //if file exist & same size
                        {
                             
                            log.WriteLog("File exist in server : " + sStoreName, 0, 0, "SP");
                            if(objTransfer.sync_DeleteFileinServer(sSubFolder, sStoreName) == true)
                            {
                                log.WriteLog("File successfully purged : " + sStoreName, 0, 0, "SP");
                                bPurgeSuccess = true;
                            }
                             else
                            {
                                if (!string.IsNullOrEmpty(objTransfer.sync_Errormsg)) log.WriteLog(objTransfer.sync_Errormsg, 0, 0, "SP");
                                bPurgeSuccess = false;
                            }
                         }
                         else 
                        {
                            log.WriteLog("File not exist in server : " + sStoreName, 0, 0, "SP");
                            if (!string.IsNullOrEmpty(objTransfer.sync_Errormsg)) log.WriteLog(objTransfer.sync_Errormsg, 0, 0, "SP");
                            bPurgeSuccess = false;
                        }
                    }
                }
                  return bPurgeSuccess;
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(Sync_FTP()) - Ex : " + ex.Message.ToString(), 0, 0, "SP");
                return false;
            }

            #endregion
        }

    }
}
