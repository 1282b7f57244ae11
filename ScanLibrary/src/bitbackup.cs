/*
 * Declares native entry points in two libraries and holds no managed state. PWCE2G.DLL takes
 * original, modified and patch file paths and exposes memory, speed, thread, checksum and status
 * settings; PWCE2A.DLL takes patch, original and output paths.
 */
using System.Runtime.InteropServices;

namespace ScanLibrary
{
    public class bitbackup
    {
        /// <summary>
        /// The runtime loads each library on the first call into it and throws DllNotFoundException
        /// at that call if it cannot be found.
        /// </summary>
        [DllImport("PWCE2G.DLL")]
        public static extern void PwgSetMaxMemoryUsage(long nMegabytes);
        [DllImport("PWCE2G.DLL")]
        public static extern void PwgSetSpeedLevel(long nSpeed);
        [DllImport("PWCE2G.DLL")]
        public static extern void PwgEnableThreadMode(long bEnable);
        [DllImport("PWCE2G.DLL")]
        public static extern void PwgEnableChecksum(long bEnable);
        [DllImport("PWCE2G.DLL")]
        public static extern long PwgSetThreadPriority(long nPriority);
        [DllImport("PWCE2G.DLL")]
        public static extern long PwgGeneratePatch(string pszOriginalFilePath, string pszModifiedFilePath, string pszPatchFilePath);
        [DllImport("PWCE2G.DLL")]
        public static extern long PwgGetRunningStatus();
        [DllImport("PWCE2A.DLL")]
        public static extern void PwaEnableThreadMode(long bEnable);
        [DllImport("PWCE2A.DLL")]
        public static extern long PwaSetThreadPriority(long nPriority);
        [DllImport("PWCE2A.DLL")]
        public static extern long PwaApplyPatch(string pszPatchFilePath, string pszOriginalFilePath, string pszOutputFilePath);
        [DllImport("PWCE2A.DLL")]
        public static extern long PwaGetRunningStatus();
    }
}
