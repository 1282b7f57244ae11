/*
 * Builds one PowerShell command line from the restore arguments, runs it hidden with both output
 * streams captured, and turns its exit code or any exception into HV_Status, so the method never
 * throws to its caller. When a differential path is given for a restore that is not single-file,
 * that folder tree is copied over the full backup's tree before the import, so the import reads
 * the merged files.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace rbHypervLibrary
{
    /// <summary>
    /// The product's Hyper-V restore: brings a backed-up virtual machine (its exported .vmcx and
    /// disks) back as a new machine on this host through the Hyper-V PowerShell module (Import-VM
    /// -Copy -GenerateNewId into RestorePath\VMName, then Rename-VM). A differential backup's files
    /// are laid over the full backup's first. HV_Status ends as "Completed" or "Failed: reason".
    /// </summary>
    public class rbHypervLibrary
    {
        public int LogLevel { get; set; }
        public string HV_Status { get; set; } = "";

        public void RestoreHyperV_VM(string sVMName, string sFullVmcxPath, string sDiffVmcxPath, string sRestorePath, bool bSingleFile, string sSingleVmcxPath)
        {
            try
            {
                string sVmcx = bSingleFile ? sSingleVmcxPath : sFullVmcxPath;
                // Each .vmcx path is taken two folders up (X\Virtual Machines\id.vmcx gives X),
                // and the differential tree overwrites the matching files in the full one.
                if (!bSingleFile && !string.IsNullOrEmpty(sDiffVmcxPath))
                    CopyFolder(Path.GetDirectoryName(Path.GetDirectoryName(sDiffVmcxPath)), Path.GetDirectoryName(Path.GetDirectoryName(sFullVmcxPath)));
                string sDest = Path.Combine(sRestorePath, sVMName);
                // The Stop preference makes a failing cmdlet end the script, so a failed Import-VM
                // gives a non-zero exit code instead of going on to Rename-VM.
                string sScript = "$ErrorActionPreference='Stop'; Import-Module Hyper-V; "
                    + "$vm = Import-VM -Path " + Quote(sVmcx) + " -Copy -GenerateNewId -VirtualMachinePath " + Quote(sDest)
                    + " -VhdDestinationPath " + Quote(Path.Combine(sDest, "Virtual Hard Disks"))
                    + " -SnapshotFilePath " + Quote(sDest) + " -SmartPagingFilePath " + Quote(sDest) + "; "
                    + "Rename-VM -VM $vm -NewName " + Quote(sVMName);
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + sScript.Replace("\"", "\\\"") + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    string sErr = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    HV_Status = p.ExitCode == 0 ? "Completed" : "Failed: " + sErr.Trim();
                }
            }
            catch (Exception ex)
            {
                HV_Status = "Failed: " + ex.Message;
            }
        }

        private static string Quote(string s)
        {
            // Builds a PowerShell single-quoted literal by doubling the quotes inside: O'Brien
            // becomes 'O''Brien', and null becomes ''.
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        private static void CopyFolder(string sFrom, string sTo)
        {
            foreach (string sFile in Directory.GetFiles(sFrom, "*", SearchOption.AllDirectories))
            {
                // The target keeps the file's path relative to sFrom.
                string sTarget = Path.Combine(sTo, sFile.Substring(sFrom.Length).TrimStart('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                File.Copy(sFile, sTarget, true);
            }
        }
    }
}
