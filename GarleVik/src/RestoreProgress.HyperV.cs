/*
 * Supports the restore window's catalog and Hyper-V handling: catalog rows become RestoreList
 * items, Hyper-V catalog entries are cached in lstHypeVCat, and differential Hyper-V selections
 * pull in their full base before a VM is rebuilt through rbHypervLibrary. LoadHyperVCatInfo must
 * fill lstHypeVCat before UpdateHyperVFullFile runs, because the latter looks up differential
 * status only in that list. RestoreHyperVMachine picks a working folder, hands the full and
 * optional differential .vmcx paths to the library, waits for its status string, removes working
 * folders and clears HYPERV_RESTORE_IN_PROGRESS. VerifyStallCheck reads stall-check settings from
 * an INI file and starts a repeating timer, while Update_ResumeRestoreINI writes resume state to
 * the resume INI.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Net.NetworkInformation;
using System.Management;

using Microsoft.Win32;
using ADODB;
using System.Linq;
using System.Security.Cryptography;
using Xceed.Compression;

using rbInstances;
using static VelreVel.RBWebClient;
using VelreVel;
using static VelreVel.RBOneDrive;
using static VelreVel.RBBoxDrive;
using static VelreVel.RBBaiduDrive;
using static VelreVel.RBDropBoxDrive;
using static VelreVel.RBGoogleDrive;
using static VelreVel.RBS3Object;
using static VelreVel.RBWasaBi;
using static VelreVel.RBGCSDrive;
using static VelreVel.RBAzureClass;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Security.Policy;
namespace GarleVik {
    public partial class RestoreProgress : Form {
        #region PARALLEL
        /// <summary>
        /// Builds one RestoreList per catalog row, converting each column and falling back to a
        /// fixed default when the value is DBNull; each built item is added to the shared
        /// cRestoreList.
        /// </summary>
        private IEnumerable<RestoreList> ParseCatalogTable(DataTable dtFiles) {
            var itemBag = new ConcurrentBag<RestoreList>();
            // Rows are processed concurrently on thread-pool threads, so rows are not handled in
            // table order. An exception thrown in any body surfaces from Parallel.ForEach as an
            // AggregateException.
            Parallel.ForEach(dtFiles.AsEnumerable(), dr => {
                #region ReadCatalog Database
                // DataRow.IsNull(name) throws if the table has no column of that name, so the
                // query feeding this method must select every column named here. DateStamp and
                // ModifiedDate take the current time rather than any stored value. OrigName
                // repeats Filename so the original name survives later renaming. Attributes are
                // passed through DecryptString only when present.
                RestoreList rItem = new RestoreList {
                    CatID = (!dr.IsNull("ID")) ? Convert.ToInt32(dr["ID"]) : 0,
                    LongPathID = (!dr.IsNull("LongPathID")) ? Convert.ToInt32(dr["LongPathID"]) : 0,
                    LPathID = (!dr.IsNull("PathID")) ? Convert.ToInt32(dr["PathID"]) : 0,
                    DateStamp = DateTime.Now,
                    ModifiedDate = DateTime.Now,
                    SetNameID = (!dr.IsNull("SetNameID")) ? Convert.ToInt32(dr["SetNameID"]) : 0,
                    Extension = (!dr.IsNull("Extension")) ? Convert.ToString(dr["Extension"]) : "",
                    SubFolder = (!dr.IsNull("SubFolder")) ? Convert.ToString(dr["SubFolder"]) : "",
                    BackupLocation = (!dr.IsNull("BackupLocation")) ? Convert.ToString(dr["BackupLocation"]).Trim() : "1000",

                    Restore = false,
                    Delete = false,
                    RStatus = (!dr.IsNull("RStatus")) ? Convert.ToInt16(dr["RStatus"]) : 0,
                    File = (!dr.IsNull("File")) ? Convert.ToString(dr["File"]) : "",
                    Filename = (!dr.IsNull("Filename")) ? Convert.ToString(dr["Filename"]) : "",
                    OrigName = (!dr.IsNull("Filename")) ? Convert.ToString(dr["Filename"]) : "",
                    StoreMethod = 1,
                    Attributes = (!dr.IsNull("Attributes")) ? DecryptString(Convert.ToString(dr["Attributes"])) : "",
                    EncryptMethod = (!dr.IsNull("EncryptMethod")) ? Convert.ToInt16(dr["EncryptMethod"]) : 0,
                    OrigSize = (!dr.IsNull("OrigSize")) ? Convert.ToDouble(dr["OrigSize"]) : 0,
                    PrepSize = (!dr.IsNull("PrepSize")) ? Convert.ToDouble(dr["PrepSize"]) : 0,

                    TrfResult = 0,
                    PrepResult = 0,
                    DependentFolder = "",

                    FullPFolder = "",

                    Patch = (!dr.IsNull("Patch")) ? Convert.ToInt16(dr["Patch"]) : 0,

                    PatchName = (!dr.IsNull("PatchName")) ? Convert.ToString(dr["PatchName"]) : "",
                    BasePatchName = "",
                    Plugin = (!dr.IsNull("Plugin")) ? Convert.ToString(dr["Plugin"]).Trim() : "",
                    BitBackupModule = 0,
                    Split = (!dr.IsNull("Split")) ? Convert.ToBoolean(dr["Split"]) : false,
                    SplitCount = (!dr.IsNull("SplitCount")) ? Convert.ToInt32(dr["SplitCount"]) : 0,
                    CloudBackupLocation = (!dr.IsNull("CloudBackupLocation")) ? Convert.ToString(dr["CloudBackupLocation"]).Trim() : "00000000000000000000000000000000",
                    GoogleDriveFileID = (!dr.IsNull("GoogleDriveFileID")) ? Convert.ToString(dr["GoogleDriveFileID"]) : "",
                    OneDriveFileID = (!dr.IsNull("OneDriveFileID")) ? Convert.ToString(dr["OneDriveFileID"]) : "",
                    S3ID = (!dr.IsNull("S3ID")) ? Convert.ToInt32(dr["S3ID"]) : 0,
                    DBXID = (!dr.IsNull("DBXID")) ? Convert.ToInt32(dr["DBXID"]) : 0,
                    ODID = (!dr.IsNull("ODID")) ? Convert.ToInt32(dr["ODID"]) : 0,
                    GDID = (!dr.IsNull("GDID")) ? Convert.ToInt32(dr["GDID"]) : 0
                };
                // cRestoreList is shared by every parallel body, so additions are serialized by
                // locking on the list itself. Items therefore end up in completion order, not row
                // order.
                lock (cRestoreList) {
                    cRestoreList.Add(rItem);
                }
                #endregion
            });
            return itemBag;
        }

        #endregion
        /// <summary>
        /// Writes one key/value pair into the resume-restore section of the resume INI. Every
        /// failure is logged or swallowed, so callers never see an exception from here.
        /// </summary>
        private void Update_ResumeRestoreINI(string sKey, string sValue) {
            #region
            try {
                Manager.WriteLog("Update_ResumeRestoreINI()- Key : " + sKey + "; Value : " + sValue);
                // With no resume INI path configured, the call only logs the key and value.
                if (!string.IsNullOrEmpty(Filters.ResumeRestore_INI)) {
                    try {
                        IniFile MyIni = new IniFile(Filters.ResumeRestore_INI);
                        MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, sKey, sValue);
                    } catch (Exception exp) {
                        Manager.WriteLog("Excp(Update_ResumeRestoreINI) - " + exp.Message.ToString());
                    }
                }
            } catch (Exception) { }
            #endregion
        }
        /// <summary>
        /// Decides whether stall detection is on and how often it runs, then starts
        /// timerStallCheck. Disk, server and web restore types read the Login section of the config
        /// INI; every other type reads the Restore section of BackupSetUp.ini in the startup
        /// folder.
        /// </summary>
        private void VerifyStallCheck() {
            string temp = "";
            try {
                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB) {
                    #region
                    if (!string.IsNullOrEmpty(Filters.INI_ConfigDB)) {
                        if (File.Exists(Filters.INI_ConfigDB)) {
                            // StallCheck is cleared first, so a missing or non-"true" setting
                            // leaves it off for this branch.
                            Filters.StallCheck = false;
                            temp = GetIniFileString(Filters.INI_ConfigDB, "Login", "StallCheck", "False");
                            if (!string.IsNullOrEmpty(temp)) {
                                // Comparison is case-insensitive: "True", "TRUE" and "true" all
                                // enable the check.
                                if (temp.ToLower().ToString() == "true") Filters.StallCheck = true;
                            }
                            if (Filters.StallCheck) {
                                // 40 remains the interval when the INI value cannot be parsed as a
                                // 16-bit integer. It is then raised to 120 by the minimum check
                                // further down.
                                Filters.StallCheckInterval = 40;
                                temp = GetIniFileString(Filters.INI_ConfigDB, "Login", "StallCheckInterval", "120");
                                if (!string.IsNullOrEmpty(temp)) {
                                    try {
                                        Filters.StallCheckInterval = Convert.ToInt16(temp);
                                    } catch { }
                                }
                            }
                        }
                    }
                    #endregion
                } else {
                    #region BackupSetting.ini
                    // Manager.BkupSetUp_INI_Path is set here as a side effect, so later readers of
                    // that path see BackupSetUp.ini beside the executable.
                    string newINILoc = Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                    Manager.BkupSetUp_INI_Path = newINILoc;
                    temp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "StallCheck", "False");
                    if (!string.IsNullOrEmpty(temp)) {
                        if (temp.ToLower().ToString() == "true") Filters.StallCheck = true;
                    }
                    if (Filters.StallCheck) {
                        Filters.StallCheckInterval = 120;
                        temp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "StallCheckInterval", "120");
                        if (!string.IsNullOrEmpty(temp)) {
                            try {
                                Filters.StallCheckInterval = Convert.ToInt16(temp);
                            } catch { }
                        }
                    }
                    #endregion
                }
            } catch (Exception) { }
            try {
                if (Filters.StallCheck) {
                    #region
                    // Intervals under 60 seconds are replaced by 120. For example, 45 becomes 120,
                    // while 90 is kept.
                    if (Filters.StallCheckInterval < 60) Filters.StallCheckInterval = 120;
                    try {
                        Filters.StallCheckInterval_OldValue = Filters.StallCheckInterval;
                        // Seconds are converted to the timer's milliseconds. For example, 120
                        // seconds gives an interval of 120000 ms.
                        timerStallCheck = new System.Timers.Timer(TimeSpan.FromSeconds(Filters.StallCheckInterval).TotalMilliseconds);
                    } catch { }
                    try {
                        // System.Timers.Timer raises Elapsed on a thread-pool thread.
                        // Stall_Check_Routine therefore runs off the UI thread, and with AutoReset
                        // it repeats every interval until the timer is stopped.
                        timerStallCheck.Elapsed += new System.Timers.ElapsedEventHandler(Stall_Check_Routine);
                        timerStallCheck.AutoReset = true;
                        timerStallCheck.Enabled = true;
                        timerStallCheck.Start();
                    } catch { }
                    try {
                        timerStallCheck.Enabled = true;
                        timerStallCheck.Start();
                    } catch { }
                    Application.DoEvents();
                    #endregion
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds a Hyper-V VM named "Restored-" plus sVMName from the downloaded .vmcx files and
        /// returns true only when the library reports "Completed". A null or empty full path
        /// returns false at once. Every exit, including an exception, clears
        /// HYPERV_RESTORE_IN_PROGRESS.
        /// </summary>
        private bool RestoreHyperVMachine(RestoreList item, string sVMName, string sFullVmcxPath, string sDiffVmcxPath) {
            #region
            Boolean blnRes = false;
            string sRestPath = "";
            string restRBRest = "";
            string tempPath = "";
            try {
                Manager.WriteLog("Calling RestoreHyperVMachine() => " + item.File);
                rbHypervLibrary.rbHypervLibrary RBHyperV;
                // The existence check is on BackupSetUp.ini beside the executable, while the
                // HypervRestorePath value is read from Manager.BkupSetUp_INI_Path.
                if (string.IsNullOrEmpty(sRestPath)) {
                    string newINILoc = Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                    if (File.Exists(newINILoc)) sRestPath = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "HypervRestorePath", "");
                }
                // Precedence for the working folder: Filters.Restore_Location, then the INI value,
                // then Preferences.TempPath, and finally C:\Temp\RBackup.
                if (!string.IsNullOrEmpty(Filters.Restore_Location)) sRestPath = Filters.Restore_Location;
                else if (string.IsNullOrEmpty(sRestPath)) sRestPath = Preferences.TempPath;
                if (string.IsNullOrEmpty(sRestPath)) sRestPath = @"C:\Temp\RBackup";
                Manager.WriteLog("Hyperv: RestorePath - " + sRestPath);
                if (string.IsNullOrEmpty(sFullVmcxPath)) { Manager.WriteLog("Hyperv: sFullVmcxPath is empty."); HYPERV_RESTORE_IN_PROGRESS = false; return false; }
                if (string.IsNullOrEmpty(sDiffVmcxPath)) { Manager.WriteLog("Hyperv: sDiffVmcxPath is empty."); }
                try {
                    // Any folder left by an earlier restore of the same VM is removed before the
                    // library writes a new one. A failed delete is ignored.
                    if(Delimon.Win32.IO.Directory.Exists(Path.Combine(sRestPath, "Restored-" + sVMName))) {
                        Delimon.Win32.IO.Directory.Delete(Path.Combine(sRestPath, "Restored-" + sVMName), true);
                    }
                } catch { }
                // Without a differential chain, the full .vmcx path alone is passed in the
                // library's single-file mode.
                if (string.IsNullOrEmpty(sDiffVmcxPath)) {
                    restRBRest = sFullVmcxPath;
                }
                AddStatus("Restoring HyperV - (" + item.File + ")....");
                RBHyperV = new rbHypervLibrary.rbHypervLibrary();
                RBHyperV.LogLevel = 3;
                RBHyperV.HV_Status = "";
                // The boolean argument selects the mode. False passes full and differential paths
                // separately; true passes empty strings and gives the single path as the last
                // argument.
                if (string.IsNullOrEmpty(restRBRest)) RBHyperV.RestoreHyperV_VM("Restored-" + sVMName, sFullVmcxPath, sDiffVmcxPath, sRestPath, false, "");
                else
                    RBHyperV.RestoreHyperV_VM("Restored-" + sVMName, "", "", sRestPath, true, restRBRest);
                // After a 5-second delay, the loop spins until the library sets HV_Status to a
                // non-empty value. The method cannot continue until that happens.
                Do_While_Delay(5000);
                while (string.IsNullOrEmpty(RBHyperV.HV_Status)) {
                }
                Manager.WriteLog("Hyperv: HV_Status - " + RBHyperV.HV_Status);
                if (RBHyperV.HV_Status == "Completed") {
                    blnRes = true;
                    AddStatus("Restored HyperV - (" + item.File + ").");
                    try {
                        // The folder holding the full .vmcx is found by cutting "\" plus the file
                        // name from the path. For example, D:\Work\Full\vm.vmcx with item.File
                        // vm.vmcx gives D:\Work\Full, which is then deleted.
                        tempPath = sFullVmcxPath.Replace(@"\" + item.File, "");
                        if (Delimon.Win32.IO.Directory.Exists(tempPath)) {
                            Manager.WriteLog("Hyperv: DELE - " + tempPath, 3);
                            Delimon.Win32.IO.Directory.Delete(tempPath, true);
                        }
                    } catch { }
                    try {
                        tempPath = sDiffVmcxPath.Replace(@"\" + item.File, "");
                        if (Delimon.Win32.IO.Directory.Exists(tempPath)) {
                            Manager.WriteLog("Hyperv: DELE - " + tempPath, 3);
                            Delimon.Win32.IO.Directory.Delete(tempPath, true);
                        }
                    } catch { }
                } else AddStatus("Restore failed HyperV - (" + item.File + ").");
                // Runs after success and failure alike, so the "Restored-" folder under the
                // working path never outlives this call unless its delete fails.
                try {
                    tempPath = Path.Combine(sRestPath, "Restored-" + sVMName);
                    if (Delimon.Win32.IO.Directory.Exists(tempPath)) {
                        Manager.WriteLog("Hyperv: DELE - " + tempPath, 3);
                        Delimon.Win32.IO.Directory.Delete(tempPath, true);
                    }
                } catch { }
                Manager.WriteLog("Hyperv: End - " + item.File);
            } catch (Exception exp) {
                Manager.WriteLog("Excp(RestoreHyperVMachine) - " + exp.Message.ToString(), 0);
            }
            HYPERV_RESTORE_IN_PROGRESS = false;
            return blnRes;
            #endregion
        }
        /// <summary>
        /// Caches the HyperVCatalog table into lstHypeVCat as HyperVCatalog objects ordered by
        /// HyperVCatID. The list is filled only while empty, so repeated calls do not query again
        /// or add duplicates.
        /// </summary>
        private void LoadHyperVCatInfo() {
            string strCond = "";
            try {
                if (lstHypeVCat.Count == 0) {
                    strCond = "Select * FROM HyperVCatalog ORDER BY [HyperVCatID]";
                    DataTable dt_H = new DataTable();
                    dt_H = get_Data(strCond);
                    if (dt_H != null) {
                        Manager.WriteLog("HyperVCatalog Count - " + dt_H.Rows.Count);
                        if (dt_H.Rows.Count > 0) {
                            #region For Each item on HyperVCatalog Table
                            for (int i = 0; i < dt_H.Rows.Count; i++) {
                                #region Local Declaration
                                long lngHyperVCatId = 0;
                                long lngFullRefId = 0;
                                Boolean bIsDifferential = false;
                                string strHVname = "";
                                long lngTotalFileSize = 0;
                                long lngFileCount = 0;
                                #endregion

                                #region Read DataRows into Local Variables

                                // Convert.ToInt64 and Convert.ToBoolean throw on DBNull or
                                // unconvertible values. Such a row is logged and skipped, and the
                                // remaining rows still load.
                                try {
                                    lngHyperVCatId = Convert.ToInt64(dt_H.Rows[i]["HyperVCatID"]);
                                    lngFullRefId = Convert.ToInt64(dt_H.Rows[i]["FullRefID"]);
                                    bIsDifferential = Convert.ToBoolean(dt_H.Rows[i]["IsDifferential"]);
                                    strHVname = Convert.ToString(dt_H.Rows[i]["HyperVName"]);
                                    lngTotalFileSize = Convert.ToInt64(dt_H.Rows[i]["Filesize"]);
                                    lngFileCount = Convert.ToInt64(dt_H.Rows[i]["FileCount"]);

                                    lstHypeVCat.Add(new HyperVCatalog(
                                        lngHyperVCatId,
                                        lngFullRefId,
                                        bIsDifferential,
                                        strHVname,
                                        lngTotalFileSize,
                                        lngFileCount));

                                } catch (Exception e1) {
                                    Manager.WriteLog("Excp(LoadHyperVCatInfo) - " + e1.Message.ToString());
                                }
                                #endregion
                            }
                            #endregion
                        }
                    }
                }
            } catch (Exception exp) {
                Manager.WriteLog("Excp(LoadHyperVCatInfo) - " + exp.Message.ToString(), 0);
            }
        }
      
        /// <summary>
        /// Ensures each selected differential Hyper-V backup has its full base selected too. It
        /// reads the distinct HyperVCatIDs of catalog rows marked for restore and, for each
        /// differential entry found in lstHypeVCat, marks every catalog row of its FullRefID for
        /// restore. With lstHypeVCat empty, nothing is updated.
        /// </summary>
        private void UpdateHyperVFullFile() {
            #region 
            try {
                Manager.WriteLog("Calling CheckHypeVDependentFile()...");
                // Both 1 and -1 count as selected because Access stores true as -1 while other
                // databases use 1.
                string strCond = "SELECT HyperVCatID FROM [Catalog] WHERE (([RESTORE] = 1) OR ([RESTORE] = -1)) AND HyperVCatID > 0 GROUP BY HyperVCatID ORDER BY HyperVCatID";
                DataTable dt_H = new DataTable();
                dt_H = get_Data(strCond);
                if (dt_H != null) {
                    if (dt_H.Rows.Count > 0) {
                        string val = "[RESTORE] = 1";
                        // The value written matches the database's own true value, so the
                        // selection query above finds the newly marked rows.
                        if (DBConn.DB_Type == (int)DB_TYPE.Access) val = "[RESTORE] = -1";
                        for (int i = 0; i < dt_H.Rows.Count; i++) {
                            try {
                                long lngHypCatID = Convert.ToInt32(dt_H.Rows[i]["HyperVCatID"]);
                                if (lngHypCatID > 0) {
                                    if (lstHypeVCat.Count > 0) {
                                        #region
                                        try {
                                            HyperVCatalog result = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypCatID);
                                            if (result != null) {
                                                // Only differential entries need their base. For
                                                // example, selected entry 7 with FullRefID 3 issues
                                                // UPDATE [CATALOG] SET [RESTORE] = 1 WHERE
                                                // HyperVCatID = 3, and iRows logs how many rows were
                                                // marked.
                                                if (result.IsDifferential) {
                                                    strCond = "UPDATE [CATALOG] SET " + val + " WHERE HyperVCatID  = " + result.FullRefID;
                                                    int iRows = set_Data(strCond);
                                                    Manager.WriteLog("HyperVCatID: " + lngHypCatID + "; Status " + iRows);
                                                }
                                            }
                                        } catch (Exception exp) {
                                            Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + exp.Message.ToString(), 0);
                                        }
                                        #endregion
                                    }
                                }
                            } catch (Exception exp1) {
                                Manager.WriteLog("Excp(UpdateHyperVFullFile) - " + exp1.Message.ToString(), 0);
                            }
                        }
                    }
                }
            } catch (Exception exp) {
                Manager.WriteLog("Excp(UpdateHyperVFullFile) - " + exp.Message.ToString(), 0);
            }
            #endregion
        }
        
    }
}
