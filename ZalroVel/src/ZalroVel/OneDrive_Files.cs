/*
 * Plain data records. OneDrive_Files pairs a file path, size and name with a OneDrive destination
 * path and file ID. BBCatalog_Files, RSplit_Collection and RSplit_Data each carry a BBCatID value
 * next to their own fields. Every constructor only copies arguments into properties, with no
 * validation of paths, sizes or IDs.
 */
using System;
namespace ZalroVel
{
    public class OneDrive_Files
    {
        public string Filepath { get; set; }
        public long FileSize { get; set; }
        public string Filename { get; set; }
        public string Folderpath { get; set; }
        public string OneDriveDestpath { get; set; }
        public string OneDriveFileID { get; set; }
        public bool IsRSplitFile { get; set; }
        public int Stage { get; set; }
        public bool LongPath { get; set; }
        public DateTime ModifiedDate { get; set; }

        public OneDrive_Files()
        {

        }
        /// <summary>
        /// Both OneDrive arguments default to "" rather than null. Stage, IsRSplitFile, LongPath
        /// and ModifiedDate are not set here, so they keep 0, false, false and DateTime.MinValue.
        /// </summary>
        public OneDrive_Files(string sFilepath,long lngFileSize,string sFilename,string sFolderpath,string sOneDriveDestpath="",string sOneDriveFileID="")
        {
            Filepath=sFilepath;
            FileSize=lngFileSize;
            Filename=sFilename;
            Folderpath=sFolderpath;
            OneDriveDestpath=sOneDriveDestpath;
            OneDriveFileID=sOneDriveFileID;
        }
    }
    public class BBCatalog_Files
    {
        public long BBCatID { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Kept as a string, unlike the DateTime used in the other classes, so no date format is
        /// enforced.
        /// </summary>
        public string ModifiedDate { get; set; }

        /// <summary>
        /// This is the only constructor, so the class cannot be created without arguments; anything
        /// that needs a parameterless constructor will fail.
        /// </summary>
        public BBCatalog_Files(long lngBBCatID,string sFileName,string sModifiedDate)
        {
            BBCatID=lngBBCatID;
            FileName=sFileName;
            ModifiedDate=sModifiedDate;
        }
    }
    public class RSplit_Collection
    {
        public long BBCatID { get; set; }
        public string OrigName { get; set; }
        public int SplitStatus { get; set; }
        public int SplitCount { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string File { get; set; }
        public string FileName { get; set; }
        public string PluginName { get; set; }
        public string DependentFolder { get; set; }
        public string DependentSN { get; set; }
        public string ODFileID { get; set; }
        public string ODTempFilepath { get; set; }

        public RSplit_Collection()
        {

        }
        /// <summary>
        /// The last two OneDrive arguments default to "". Every other property is taken from its
        /// argument as given.
        /// </summary>
        public RSplit_Collection(long lngBBCatID,string sOrigName,int iSplitStatus,int iSplitCount,DateTime dtModifiedDate,string sFile,string sFileName,string sPluginName,string sDependentFolder,string sDependentSN,string sODFileID="",string sODTempFilepath="")
        {
            BBCatID=lngBBCatID;
            OrigName=sOrigName;
            SplitStatus=iSplitStatus;
            SplitCount=iSplitCount;
            ModifiedDate=dtModifiedDate;
            File=sFile;
            FileName=sFileName;
            PluginName=sPluginName;
            DependentFolder=sDependentFolder;
            DependentSN=sDependentSN;
            ODFileID=sODFileID;
            ODTempFilepath=sODTempFilepath;
        }
    }
    public class RSplit_Data
    {
        public string SplitName { get; set; }
        public long BBCatID { get; set; }
        public long RSplitID { get; set; }
        public long Status { get; set; }

        public RSplit_Data()
        {

        }
        /// <summary>
        /// Status is not among the arguments, so it stays 0 until assigned.
        /// </summary>
        public RSplit_Data(string sSplitName,long lngBBCatID,long lngRSplitID)
        {
            SplitName=sSplitName;
            BBCatID=lngBBCatID;
            RSplitID=lngRSplitID;
        }
    }
}
