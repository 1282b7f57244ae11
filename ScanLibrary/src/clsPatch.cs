/*
 * Holds patch bookkeeping for one file, with no logic: a record-exists flag, a base patch name, a
 * patch count and a catalog ID. A new instance starts with false, null and zero.
 */
namespace ScanLibrary
{
    class clsPatch
    {
        private bool bRecordExists = false;
        public bool RecordExists
        {
            get { return bRecordExists; }
            set { bRecordExists = value; }
        }

        private string strBasePatchName;
        public string BasePatchName
        {
            get { return strBasePatchName; }
            set { strBasePatchName = value; }
        }

        private long lngPatchCount = 0;
        public long PatchCount
        {
            get { return lngPatchCount; }
            set { lngPatchCount = value; }
        }

        private long lngCatalogID = 0;
        public long CatalogID
        {
            get { return lngCatalogID; }
            set { lngCatalogID = value; }
        }
    }
}
