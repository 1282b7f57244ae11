using System;

namespace GarleVik
{
    /// <summary>
    /// One file on FtpSession's download queue: where it lies on the server, where it goes, and the
    /// restore item (or split chunk) it belongs to.
    /// </summary>
    public class FtpDownload
    {
        public string RemotePath { get; set; }
        public string DownloadPath { get; set; }
        public string SubFolder { get; set; }
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public RestoreList lstItem { get; set; }
        public Split_List lstItemSplit { get; set; }
        public int iRetry { get; set; }
        public bool bBase { get; set; }
        public bool bSplit { get; set; }
        public long lngCatID { get; set; }
        public bool Download { get; set; }
    }

    /// <summary>   A folder of the backup set's tree and its plug-in type. </summary>
    public class Folders
    {
        public string FolderName { get; set; }
        public string PlugInType { get; set; }
    }

    /// <summary>   A folder found from a file's path while the folder list is built. </summary>
    public class Filepaths
    {
        public string Filename { get; set; }
        public string Folderpath { get; set; }
        public string PlugIn { get; set; }

        public Filepaths(string sFilename, string sFolderpath, string sPlugIn)
        {
            Filename = sFilename;
            Folderpath = sFolderpath;
            PlugIn = sPlugIn;
        }
    }

    /// <summary>   A split item waiting for its chunks: its catalog ID, whether it is the base file, and its state. </summary>
    public class SplitIDs
    {
        public long ID { get; set; }
        public long SplitCatID { get; set; }
        public SplitStatus Status { get; set; } = SplitStatus.Waiting;
        public bool bBase { get; set; }

        public SplitIDs(long lngCatID, bool bIsBase)
        {
            ID = lngCatID;
            SplitCatID = lngCatID;
            bBase = bIsBase;
        }
    }

    public enum SplitStatus { Waiting, WIP, FAILED }

    /// <summary>   Sample row of RestoreUI's grid test (AddEmployee, RestoreUI.TitleBar.cs). </summary>
    public class Employee
    {
        public string EmpName { get; set; }
        public string Gender { get; set; }
        public string Qual { get; set; }
        public string Place { get; set; }
    }
}
