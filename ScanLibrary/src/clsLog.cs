/*
 * Static logging shared by the whole library. Callers set the path fields, intLogLevel, strVersion
 * and dblLogSize first, then call WriteLog with a message, a level and a numeric log type. A
 * message is written only when intLogLevel is at least its level. The type picks the file: 0
 * session, 1 backup, 2 and 5 scan, 3 prep, 4 not-prepared, 7 not-transferred, 8 VSS prep and 9 VSS
 * not-prepared; any other number writes nothing. After each write, Split_Logfile may rename an
 * oversized file so the next write starts a new one.
 */
using System;
using System.IO;
using System.Text;

namespace ScanLibrary
{
    /// <summary>
    /// A Class for managing the detailed logging of application action
    /// </summary>
    public static class clsLog
    {
        public static string strBackupLog;
        public static string strSessionLog;
        public static string strScanLog;
        public static string strVssLog;
        public static int intLogLevel;
        public static string strVersion;
        public static string strPrepLog;
        public static string strNotPrepLog;
        public static string strNotTransLog;
        public static string strVssPrepLog;
        public static string strVssNotPrepLog;

        /// <summary>
        /// Size threshold in bytes, compared against the file length; zero or less turns splitting
        /// off.
        /// </summary>
        public static Double dblLogSize;

        /// <summary>
        /// Verbose Text logging
        /// </summary>
        /// <param name="strmessage"></param>
        public static void WriteLog(string strmessage, int nLevel = 0, int LogType = 2)
        {
            // All failures, such as an unset path or a locked file, are swallowed, so a logging
            // problem never reaches the caller and the message is lost.
            try
            {
                string logtext;
                string logtext2;
                DateTime dt = System.DateTime.Now;

                // Lower levels are more important: with intLogLevel 1, levels 0 and 1 are written
                // and level 3 is dropped.
                if (intLogLevel >= nLevel)
                {
                    // writing to log
                    logtext = " " + dt.ToShortDateString() + " " + dt.ToLongTimeString() + " " + strVersion + ": " + strmessage;
                    // The backup log line omits strVersion; every other type writes logtext, which
                    // includes it.
                    logtext2 = " " + dt.ToShortDateString() + " " + dt.ToLongTimeString() + " " + strmessage;
                    if (LogType == 0) //this is a log for our session
                    {
                        // Each write opens the file in append mode, creating it if absent, writes
                        // one UTF-8 line and closes it, so nothing stays open between calls.
                        StreamWriter sw = new StreamWriter(strSessionLog, true, Encoding.UTF8);
                        sw.WriteLine(logtext);
                        sw.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strSessionLog); 
                        }
                    }
                    if (LogType == 1) //this is a log of our backup activity
                    {
                        StreamWriter sw1 = new StreamWriter(strBackupLog, true, Encoding.UTF8);
                        sw1.WriteLine(logtext2);
                        sw1.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strBackupLog); 
                        }
                    }
                    if (LogType == 2) //this is a log of our all activity - verbose
                    {
                        StreamWriter sw2 = new StreamWriter(strScanLog, true, Encoding.UTF8);
                        sw2.WriteLine(logtext);
                        sw2.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strScanLog); 
                        }
                    }
                    if (LogType == 3) //this is prep log
                    {
                        StreamWriter sw3 = new StreamWriter(strPrepLog, true, Encoding.UTF8);
                        sw3.WriteLine(logtext);
                        sw3.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strPrepLog); 
                        }
                    }
                    if (LogType == 4) //Not Prepared log
                    {
                        StreamWriter sw4 = new StreamWriter(strNotPrepLog, true, Encoding.UTF8);
                        sw4.WriteLine(logtext);
                        sw4.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strNotPrepLog); 
                        }
                    }
                    if (LogType == 5) //Not Transfered log
                    {
                        // Type 5 appends to strScanLog, the same file as type 2.
                        StreamWriter sw5 = new StreamWriter(strScanLog, true, Encoding.UTF8);
                        sw5.WriteLine(logtext);
                        sw5.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strScanLog); 
                        }
                    }
                    if (LogType == 7) //Not Transfered log
                    {
                        StreamWriter sw7 = new StreamWriter(strNotTransLog, true, Encoding.UTF8);
                        sw7.WriteLine(logtext);
                        sw7.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strNotTransLog); 
                        }
                    }
                    if (LogType == 8) //VSS Prep Log
                    {
                        StreamWriter sw8 = new StreamWriter(strVssPrepLog, true, Encoding.UTF8);
                        sw8.WriteLine(logtext);
                        sw8.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strVssPrepLog); 
                        }
                    }
                    if (LogType == 9) //VSS Not Prepared Log
                    {
                        StreamWriter sw9 = new StreamWriter(strVssNotPrepLog, true, Encoding.UTF8);
                        sw9.WriteLine(logtext);
                        sw9.Close();
                        if (dblLogSize > 0)
                        {
                            Split_Logfile(strVssNotPrepLog); 
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Once a log reaches dblLogSize bytes, renames it to the first free name with a "(n)"
        /// suffix, so the next WriteLog creates a fresh file under the original name. E.g. if
        /// scan.log is at the limit and scan(1).log exists, n runs 1 then 2, and the file becomes
        /// scan(2).log.
        /// </summary>
        public static void Split_Logfile(string sFilename)
        {
            FileInfo logFile = new FileInfo(sFilename);
            try
            {
                // A missing file makes Length throw; the empty catch absorbs that, so nothing is
                // renamed.
                if (logFile.Length >= dblLogSize)
                {
                    string sOriginalFilename = logFile.Name.Replace((logFile.Extension), string.Empty);
                    string sPath = logFile.Directory.FullName;
                    string sExtension = logFile.Extension;
                    if (logFile.Exists)
                    {
                        Int32 number = 0;
                        string sSuffix;
                        do
                        {
                            number++;
                            sSuffix = "(" + number + ")";

                        } while (System.IO.File.Exists(sPath + "\\" + sOriginalFilename + sSuffix + sExtension));
                        sOriginalFilename = sOriginalFilename + sSuffix;
                    }
                    // The target sits in the original's directory, joined with a backslash
                    // separator.
                    logFile.MoveTo(sPath + "\\" + sOriginalFilename + sExtension);
                }
            }
            catch (Exception)
            {
                
            }
        }

        // The level and log-file names the files pass (their numbers are the ones WriteLog
        // switches on: level 0 always written, 3 debug detail; type 0 session log, 1 backup log,
        // 2 verbose scan log, as the plain-number calls beside them write the same messages).
        public enum LogLevel { LOG_NORMAL = 0, LOG_MAX = 3 }
        public enum LogType { ERROR = 1, IMPORTANT = 2 }
        public enum LogLevels { Level_0 = 0, Level_1 = 1, Level_2 = 2 }
        public enum LogTypes { Backup = 1, File = 2 }

        /// <summary>
        /// Casts the typed arguments to their numbers unchanged; e.g. LOG_LEVELS.Debug with
        /// LOG_TYPE.Backup gives level 3 on the backup log.
        /// </summary>
        public static void WriteLog(string strmessage, LOG_LEVELS nLevel, LOG_TYPE LogType)
        {
            WriteLog(strmessage, (int)nLevel, (int)LogType);
        }

    }

    public enum LOG_LEVELS { Error = 0, Info = 1, Debug = 3 }
    public enum LOG_TYPE { General = 0, Backup = 1, Prep = 2 }
    public enum enTrace { Detail = 0, Debug = 3 }
    public enum enModule { ScanEngine = 1, ScanDll = 2 }

    public static class clsLogMessage
    {
        public enum LogMessageType { WriteToFileInDetail = 1, WriteToFileDebugEnhance = 3 }
        /// <summary>
        /// Critical and NonEssensial both equal 2, so they compare equal and cannot be told apart
        /// once stored.
        /// </summary>
        public enum LogPriority { Essensial = 1, Critical = 2, NonEssensial = 2 }
    }
}
