/*
 * Holds one file's original and encrypted names, its subfolder, and an error code with message,
 * with no logic; a new instance starts with ErrorCode 0 and EMessage empty, while the three names
 * stay null until set.
 */
namespace ScanLibrary
{
    class cExcpFile
    {
        private string mOriginalName;
        private string mEncryptedName;
        private string sSubFolder;
        private string sEMessage = string.Empty;
        private int iErrorCode = 0;

        public string OriginalName
        {
            get { return mOriginalName; }
            set { mOriginalName = value; }
        }
        public string EncryptedName
        {
            get { return mEncryptedName; }
            set { mEncryptedName = value; }
        }
        public string SubFolder 
        { 
            get { return sSubFolder; } 
            set { sSubFolder = value; } 
        }
        public int ErrorCode
        {
            get { return iErrorCode; }
            set { iErrorCode = value; }
        }
        public string EMessage
        {
            get { return sEMessage; }
            set { sEMessage = value; }
        }

        
    }
}
