using System;

namespace VelreVel
{
    // Small types the transfer engine uses and that stood nowhere; only the called members.

    /// <summary>One queued upload or download of FtpSessionReuse.</summary>
    public class FtpTransfer
    {
        public string LocalPath;
        public string RemotePath;
        public string SubFolder;
        public bool Upload;
    }

    /// <summary>An entry of sync_GetServerFolders: name and entry type ("Directory"/"File").</summary>
    public class Folder_List
    {
        public string Name;
        public string Type;
        public Folder_List(string name, string type) { Name = name; Type = type; }
    }

    /// <summary>An entry of sync_GetServerFiles.</summary>
    public class Files_List
    {
        public string Name;
        public long Size;
        public string Type;
        public string TimeStamp;
        public string Folder;
        public Files_List(string name, long size, string type, string timeStamp, string folder)
        { Name = name; Size = size; Type = type; TimeStamp = timeStamp; Folder = folder; }
    }

    /// <summary>Target of TransferLibrary.ExceptionLog.cs's "using static VelreVel.S3Common".</summary>
    public static class S3Common { }

    public static class RBCommon
    {
        /// <summary>Catalog status values, as the code writes them as numbers (2 transferred, 3 skipped).</summary>
        public enum catEntryStatus { catTransferred = 2, catSkiped = 3 }
    }

    public static class Constants
    {
        public const string strTrue = "True";
    }

    /// <summary>Log level of a message (compared with LogLevel).</summary>
    public enum DebugLevel { DEBUG2 = 2 }

    public enum enumNPMsgType { Normal = 0 }

    /// <summary>Log a message goes to: the backup log (0) or the debug log (1).</summary>
    public enum enumNPLogType { NPLogs = 0, RBError = 1 }

    /// <summary>[BTemp].[Status] values.</summary>
    public enum enumTransStatus { Completed = 4, CancelledByUser = 5 }

    // The cloud classes that GarleVik's RestoreProgress.HyperV.cs imports with "using static"; it
    // calls none of their members.
    public static class RBWebClient { }
    public static class RBOneDrive { }
    public static class RBBoxDrive { }
    public static class RBBaiduDrive { }
    public static class RBDropBoxDrive { }
    public static class RBGoogleDrive { }
    public static class RBS3Object { }
    public static class RBWasaBi { }
    public static class RBGCSDrive { }
    public static class RBAzureClass { }
}
