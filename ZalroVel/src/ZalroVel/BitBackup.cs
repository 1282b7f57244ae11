/*
 * Carries per-file bookkeeping for a patch-based backup, such as names, paths, patch base names
 * and counts, status, size, catalog IDs and plugin flags, and declares P/Invoke entry points into
 * two native libraries. The PWCE2G.DLL functions take tuning settings and an original, a modified
 * and a patch path. The PWCE2A.DLL functions take a patch, an original and an output path. The
 * properties only hold data. The extern methods are static and never read or write them.
 */
using System;

namespace ZalroVel
{
    /// <summary>
    /// A property bag. ODFileID, ODDestpath, BBOrigName and RSPluginName start as empty strings,
    /// and the other string properties start as null.
    /// </summary>
    public class BitBackup
    {
        public string FileName { get; set; }
        public string ODFileID { get; set; } = "";
        public string ODDestpath { get; set; } = "";
        public string FileExt { get; set; }
        public string LPFileName { get; set; }
        public string BBOrigName { get; set; } = "";
        public bool IsLPFile { get; set; }
        public int LPathID { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string BasePatchName { get; set; }
        public string Last_BasePatchName { get; set; }
        public string Last_Full_Folder { get; set; }
        public long PatchCount { get; set; }
        public int PatchStatus { get; set; }
        public long FileSize { get; set; }
        public string FullPFolder { get; set; }
        public long Patch { get; set; }
        public string PatchName { get; set; }
        public long PatchResult { get; set; }
        public long CatalogID { get; set; }
        public string DepFolder { get; set; }
        public string DependentSN { get; set; }
        public bool IsUnicodeFile { get; set; }
        public bool VSSFile { get; set; }
        public string VSSFileName { get; set; }
        public bool IsRSFile { get; set; }
        public long BBCatID { get; set; }
        public string RSPluginName { get; set; } = "";


        /// <summary>
        /// No CharSet is given, so string arguments marshal as ANSI. Every integer parameter and
        /// return value is Int64, and the native exports must use the same width.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgSetMaxMemoryUsage")]
        public static extern void PwgSetMaxMemoryUsage(Int64 nMegabytes);

        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgSetSpeedLevel")]
        public static extern void PwgSetSpeedLevel(Int64 nSpeed);

        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgEnableThreadMode")]
        public static extern void PwgEnableThreadMode(Int64 bEnable);

        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgEnableChecksum")]
        public static extern void PwgEnableChecksum(Int64 bEnable);

        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgSetThreadPriority")]
        public static extern Int64 PwgSetThreadPriority(Int64 nPriority);

        /// <summary>
        /// The Int64 result is passed back unchanged. Its meaning is set by PWCE2G.DLL, not by this
        /// class.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgGeneratePatch")]
        public static extern Int64 PwgGeneratePatch(string pszOriginalFilePath, string pszModifiedFilePath, string pszPatchFilePath);

        [System.Runtime.InteropServices.DllImport("PWCE2G.DLL", EntryPoint = "PwgGetRunningStatus")]
        public static extern Int64 PwgGetRunningStatus();

        /// <summary>
        /// The apply-side library declares the same thread-mode, priority and running-status calls
        /// as PWCE2G.DLL, plus its own PwaApplyPatch.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("PWCE2A.DLL", EntryPoint = "PwaEnableThreadMode")]
        public static extern void PwaEnableThreadMode(Int64 bEnable);

        [System.Runtime.InteropServices.DllImport("PWCE2A.DLL", EntryPoint = "PwaSetThreadPriority")]
        public static extern Int64 PwaSetThreadPriority(Int64 nPriority);

        [System.Runtime.InteropServices.DllImport("PWCE2A.DLL", EntryPoint = "PwaApplyPatch")]
        public static extern Int64 PwaApplyPatch(string pszPatchFilePath, string pszOriginalFilePath, string pszOutputFilePath);

        [System.Runtime.InteropServices.DllImport("PWCE2A.DLL", EntryPoint = "PwaGetRunningStatus")]
        public static extern Int64 PwaGetRunningStatus();


    }
}
