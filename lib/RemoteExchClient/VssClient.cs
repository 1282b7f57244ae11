using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace RemoteExchClient
{
    /// <summary>
    /// The product's client for the Windows Volume Shadow Copy service (64-bit path). A backup
    /// runs on a worker thread: for each volume of the listed files it asks VSS for a shadow copy
    /// (WMI Win32_ShadowCopy.Create), copies the files out of the shadow into the destination
    /// folder (the file's path with the drive colon dropped), then deletes the shadow. The caller
    /// polls isBackupRunning and then reads BackupSuccess / GetSessionError(). VSS itself is a
    /// Windows service: elsewhere the first WMI call fails and the backup ends unsuccessful.
    /// </summary>
    public class VssClient
    {
        volatile bool bRunning, bSuccess, bCancel;
        protected string sError = "";

        public bool isBackupRunning { get { return bRunning; } }
        public bool BackupSuccess { get { return bSuccess; } }
        public string GetSessionError() { return sError; }
        public void CancelBackup() { bCancel = true; }

        public void PerformVSSVolumeBackup(string sBasePath, string sBackupType, string sDestPath, string[] sFiles, string sOptions = "")
        {
            bRunning = true; bSuccess = false; bCancel = false; sError = "";
            var files = (sFiles ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).ToList();
            new Thread(() =>
            {
                try { Backup(sDestPath, files); bSuccess = !bCancel; if (bCancel) sError = "Backup canceled"; }
                catch (Exception ex) { sError = ex.Message; }
                finally { bRunning = false; }
            }) { IsBackground = true }.Start();
        }

        void Backup(string sDestPath, List<string> files)
        {
            foreach (var volume in files.GroupBy(f => Path.GetPathRoot(f), StringComparer.OrdinalIgnoreCase))
            {
                var shadowClass = new ManagementClass("Win32_ShadowCopy");
                var args = shadowClass.GetMethodParameters("Create");
                args["Volume"] = volume.Key;
                args["Context"] = "ClientAccessible";
                var result = shadowClass.InvokeMethod("Create", args, null);
                if (Convert.ToUInt32(result["ReturnValue"]) != 0) throw new IOException("VSS snapshot of " + volume.Key + " failed: " + result["ReturnValue"]);
                string shadowId = (string)result["ShadowID"];
                using (var shadow = new ManagementObject("Win32_ShadowCopy.ID='" + shadowId + "'"))
                {
                    try
                    {
                        string device = (string)shadow["DeviceObject"];
                        foreach (string file in volume)
                        {
                            if (bCancel) return;
                            string target = sDestPath.TrimEnd('\\') + "\\" + file.Replace(":", "").TrimStart('\\');
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(device + "\\" + file.Substring(volume.Key.Length), target, true);
                        }
                    }
                    finally { shadow.Delete(); }
                }
            }
        }
    }
}
