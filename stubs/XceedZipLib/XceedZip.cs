// Stand-in for the XceedZip COM control (XceedZipLib.XceedZip, Xceed Zip Compression Library),
// with the members that the restore side calls: License, FilesToProcess, ZipFilename,
// UnzipToFolder, Unzip and GetErrorDescription. It unzips through the Xceed.Zip stand-in (on
// DotNetZip). License grants no licence: it answers false whatever the key. The enums xcdError and
// xcdValueType come from ZalroVel (src/XceedZipLib), so it is built by XceedZipLib.csproj.
using System;
using System.IO;
using System.Linq;
using Xceed.FileSystem;
using Xceed.Zip;

namespace XceedZipLib
{
    public class XceedZip
    {
        string licenseKey;

        /// <summary>Keeps the key as given and answers false for any key: the stand-in grants no licence.</summary>
        public bool License(string key)
        {
            licenseKey = key;
            return false;
        }

        /// <summary>Names or masks of the files to unzip, separated by '|' or line breaks; empty means all.</summary>
        public string FilesToProcess { get; set; } = "";
        public string ZipFilename { get; set; } = "";
        public string UnzipToFolder { get; set; } = "";

        /// <summary>Unzips the matching files of ZipFilename into UnzipToFolder, keeping their sub-folders.</summary>
        public xcdError Unzip()
        {
            if (!File.Exists(ZipFilename)) return xcdError.xerOpenZipFile;
            try
            {
                var archive = new ZipArchive(new DiskFile(ZipFilename));
                object[] masks = (FilesToProcess ?? "").Split(new[] { '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(m => (object)m.Trim()).ToArray();
                if (archive.GetFiles(true).Length == 0) return xcdError.xerEmptyZipFile;
                if (archive.GetFiles(true, masks).Length == 0) return xcdError.xerNothingToDo;
                archive.CopyFilesTo(new DiskFolder(UnzipToFolder), true, true, masks);
                return xcdError.xerSuccess;
            }
            catch (InvalidDecryptionPasswordException) { return xcdError.xerFilesSkipped; }
            catch (FileSystemIOException) { return xcdError.xerReadZipFile; }
            catch (FileSystemException ex) when (ex.Message.Contains("end header")) { return xcdError.xerNotAZipFile; }
            catch (Exception) { return xcdError.xerInternalError; }
        }

        public string GetErrorDescription(xcdValueType valueType, int code)
        {
            switch ((xcdError)code)
            {
                case xcdError.xerSuccess: return "The operation completed successfully.";
                case xcdError.xerOpenZipFile: return "The zip file could not be opened: " + ZipFilename;
                case xcdError.xerEmptyZipFile: return "The zip file is empty: " + ZipFilename;
                case xcdError.xerNothingToDo: return "No file in the zip file matches FilesToProcess.";
                case xcdError.xerFilesSkipped: return "Files were skipped: the decryption password is invalid.";
                case xcdError.xerReadZipFile: return "The zip file could not be read: " + ZipFilename;
                case xcdError.xerNotAZipFile: return "The file is not a zip file: " + ZipFilename;
                default: return valueType + " " + code;
            }
        }
    }
}
