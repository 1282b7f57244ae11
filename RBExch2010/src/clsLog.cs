/*
 * Each call picks the file by LogType, stamps the line with the local short date and long time,
 * and appends it in UTF-8. The paths, version and level are static, so every session in the
 * process shares them; session's property setters fill them.
 */
using System;
using System.IO;
using System.Text;

namespace RBExch2010
{
    /// <summary>The plug-in's log files: 0 the session log, 1 the backup log, 2 the restore log. Lines above intLogLevel are dropped.</summary>
    public static class clsLog
    {
        public static string strBackupLog;
        public static string strSessionLog;
        public static string strRestoreLog;
        public static string strVersion;
        public static int intLogLevel;

        public static void WriteLog(string strmessage, int nLevel, int LogType)
        {
            try
            {
                if (intLogLevel >= nLevel)
                {
                    DateTime dt = DateTime.Now;
                    // Any LogType other than 0 or 1 goes to the restore log.
                    string file = LogType == 0 ? strSessionLog : LogType == 1 ? strBackupLog : strRestoreLog;
                    // The version prefix is left off backup-log lines only.
                    string logtext = " " + dt.ToShortDateString() + " " + dt.ToLongTimeString() + " " + (LogType == 1 ? "" : strVersion + ": ") + strmessage;
                    // The file is opened and closed for each line; any failure, such as an unset
                    // path, is swallowed.
                    using (StreamWriter sw = new StreamWriter(file, true, Encoding.UTF8))
                        sw.WriteLine(logtext);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
