using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VssLibrary
{
    /// <summary>
    /// The product's in-process VSS session (32-bit path): the same shadow-copy backup as
    /// RemoteExchClient.VssClient, called with four arguments, and the restore of a plug-in's
    /// snapshot files (002): each folder queued with AddtoRestoreList holds files in the backup's
    /// layout (the original path with the drive colon dropped, "C\Data\x.edb"); PerformRestore
    /// copies them back to their original paths, leaving out the writer's excluded masks.
    /// </summary>
    public class Session : RemoteExchClient.VssClient
    {
        readonly List<string> restoreFolders = new List<string>();

        public void AddtoRestoreList(string sFolder, string sBackupType, bool bHasMoreRestore, bool bComponentMode)
        {
            restoreFolders.Add(sFolder);
        }

        public bool PerformRestore(string sWriterId, string[] sExcludeMasks)
        {
            var excluded = (sExcludeMasks ?? new string[0]).Where(m => !string.IsNullOrEmpty(m))
                .Select(m => new Regex("^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)).ToList();
            try
            {
                foreach (string folder in restoreFolders)
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        if (excluded.Any(r => r.IsMatch(Path.GetFileName(file)))) continue;
                        string relative = file.Substring(folder.TrimEnd('\\', '/').Length + 1);
                        string target = relative.Substring(0, 1) + ":" + relative.Substring(1);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }
                return true;
            }
            catch (Exception ex)
            {
                sError = ex.Message;
                return false;
            }
        }
    }
}
