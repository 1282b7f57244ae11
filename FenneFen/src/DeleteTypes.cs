using System;
using System.Collections.Generic;

namespace FenneFen
{
    /// <summary>Stages a DeleteList item passes through: waiting, being deleted, catalog row written.</summary>
    public enum DeleteStage : int { STAGE_0 = 0, STAGE_1 = 1, STAGE_16 = 16 }

    /// <summary>
    /// One file to delete: a catalog row with the places that hold it. The restore item
    /// (GarleVik.RestoreList) carries the catalog columns; this adds what the delete needs.
    /// </summary>
    public class DeleteList : RestoreList
    {
        /// <summary>The base file's CatID, for a version (patch) row.</summary>
        public long BaseCatID { get; set; }
        /// <summary>0 versions/chunks not read, 1 being read, 2 read.</summary>
        public int PatchInfo { get; set; }
        public string RS_EligibleDates { get; set; } = "";
        public bool RS_SKIP_BASEFILE_DELETE { get; set; }
        public bool DELETED_FROM_SERVER { get; set; }
        public bool DELETE_FAILED { get; set; }
        public bool Wasabi { get; set; }
        public int DbxID { get => DBXID; set => DBXID = value; }

        public DeleteList(long lngCatID, long lngLongPathID, long lngLPathID, DateTime dtDateStamp, DateTime dtModifiedDate, int iSetNameID, string sExt, string sSubFolder, string sBkupLoc,
                        bool bRestore, bool bDelete, int iRStatus, string sAttributes, int iStoreMethod, int iEncryptMethod, string sFile, string sFilename, string sStoreName, string sOrigName,
                        string sPlugin, int iTrfResult, int iPrepResult, int iPatch, string sPatchName, string sFullPFolder, string sDependentFolder, string sBasePatchName, string sSetName,
                        double dblOrigSize, double dblPrepSize, int iBitBackupModule, bool split, int iSplitCount,
                        string sCloudBackupLocation, string sGoogleDriveFileID, string sOneDriveFileID, int iS3ID, int iDbxID, int iODID, int iGDID, long lngBBCatID,
                        bool bLocal, bool bCloud, bool bServer, bool bHaveDisk, bool bAmazonS3, bool bGDrive, bool bDropbox, bool bWasabi,
                        long lngBaseCatID, int iStage, long lngHyperVCatID, int iPatchInfo, long lngBBChunkCount)
            : base(lngCatID, lngLongPathID, lngLPathID, dtDateStamp, dtModifiedDate, iSetNameID, sExt, sSubFolder, sBkupLoc, bRestore, bDelete, iRStatus, sAttributes,
                   iStoreMethod, iEncryptMethod, sFile, sFilename, sStoreName, sOrigName, sPlugin, iTrfResult, iPrepResult, iPatch, sPatchName, sFullPFolder, sDependentFolder,
                   sBasePatchName, sSetName, dblOrigSize, dblPrepSize, iBitBackupModule, split, iSplitCount, sCloudBackupLocation, sGoogleDriveFileID, sOneDriveFileID,
                   iS3ID, iDbxID, iODID, iGDID, lngBBCatID, lngHyperVCatID, iStage)
        {
            Local = bLocal; Cloud = bCloud; Server = bServer; HaveDisk = bHaveDisk;
            AmazonS3 = bAmazonS3; GDrive = bGDrive; Dropbox = bDropbox; Wasabi = bWasabi;
            BaseCatID = lngBaseCatID;
            PatchInfo = iPatchInfo;
            BBChunkCount = lngBBChunkCount;
        }
    }

    /// <summary>A folder row of the tree query.</summary>
    public class Folders
    {
        public string FolderName { get; set; }
        public string PlugInType { get; set; }
    }

    /// <summary>A file path and its folder, one per folder (long-path tree).</summary>
    public class Filepaths
    {
        public string Filepath { get; set; }
        public string Folderpath { get; set; }
        public Filepaths(string sFilepath, string sFolderpath) { Filepath = sFilepath; Folderpath = sFolderpath; }
    }

    /// <summary>A row of the demo list in AddEmployee.</summary>
    public class Employee
    {
        public string EmpName { get; set; }
        public string Gender { get; set; }
        public string Qual { get; set; }
        public string Place { get; set; }
    }

    /// <summary>A file queued for FtpSession's delete sessions.</summary>
    public class FtpDownload
    {
        public string RemotePath { get; set; }
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public string SubFolder { get; set; }
        public bool Download { get; set; }
        public bool bBase { get; set; }
        public DeleteList lstItem { get; set; }
    }
}

namespace FenneFen.Logging
{
    /// <summary>Log levels the delete window passes (as int) to Manager.WriteLog; ERROR is always written.</summary>
    public enum DEBUG_LOG_LEVEL : int { ERROR = 0 }
}

namespace FenneFen.RBException
{
    /// <summary>Kinds of logged exception (passed to Manager.WriteLog as its level); InfoError is always written.</summary>
    public enum ErrorType : int { InfoError = 0 }
}
