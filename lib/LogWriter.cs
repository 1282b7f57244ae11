using System;
using System.IO;

/// <summary>
/// The product's log writer, shared by DBConvert, CalreNor and ZalroVel. Built with a file name it
/// writes every line there; built without one, WriteLog's log type picks the file: 0 the session log,
/// 1 the backup log, 2 the debug log, any other (or an unset path) LOG_PATH.
/// </summary>
public class LogWriter
{
    public static string LOG_PATH = Path.Combine(Path.GetTempPath(), "RBLog.log");
    public static string SESSION_LOG_PATH = "";
    public static string BACKUP_LOG_PATH = "";
    public static string DEBUG_LOG_PATH = "";

    private static readonly object oLock = new object();
    private readonly string sLogFile;

    public LogWriter() { }

    public LogWriter(string logFile)
    {
        sLogFile = logFile;
    }

    public void WriteLog(string message)
    {
        Append(string.IsNullOrEmpty(sLogFile) ? LOG_PATH : sLogFile, DateTime.Now + " : " + message);
    }

    public void WriteLog(string message, int level, int logType, string tag)
    {
        string sPath = sLogFile;
        if (string.IsNullOrEmpty(sPath))
            sPath = logType == 0 ? SESSION_LOG_PATH : logType == 1 ? BACKUP_LOG_PATH : logType == 2 ? DEBUG_LOG_PATH : LOG_PATH;
        if (string.IsNullOrEmpty(sPath))
            sPath = LOG_PATH;
        Append(sPath, DateTime.Now + " [" + tag + "] : " + message);
    }

    private static void Append(string path, string line)
    {
        try
        {
            lock (oLock)
                File.AppendAllText(path, line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
