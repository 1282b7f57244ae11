using System;
using System.Diagnostics;

namespace rbsBMR
{
    /// <summary>
    /// The product's bare-metal restore launcher: starts the BMR tool (its path from the registry
    /// value bmrFilePath) on one volume and its VHD backup. The tool reports its progress itself
    /// (registry BMRStatusR and the BMR status INI), which the caller polls.
    /// </summary>
    public class BMRAction
    {
        /// <summary>   0 when the tool started; 1 when it is missing, 2 when it can't be started. </summary>
        public int RestoreProcess(string sExePath, string sVolume, string sBackupPath)
        {
            if (string.IsNullOrEmpty(sExePath) || !System.IO.File.Exists(sExePath))
                return 1;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(sExePath, "\"" + sVolume + "\" \"" + sBackupPath + "\"") { UseShellExecute = false };
                Process.Start(psi);
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }
    }
}
