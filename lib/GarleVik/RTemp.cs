namespace GarleVik
{
    /// <summary>
    /// One row of the RTemp table: a temp database (DBName.TableName) that holds the catalog rows
    /// ID_From..ID_To of a large restore, with their count and size and how many are restored.
    /// The restore twin of FenneFen's DTemp.
    /// </summary>
    public class RTemp
    {
        public long SNo { get; set; }
        public string DBName { get; set; }
        public string TableName { get; set; }
        public long ID_From { get; set; }
        public long ID_To { get; set; }
        public long RecordsCount { get; set; }
        public long RecordsSize { get; set; }
        public long RestoredCount { get; set; }
        public long RestoredSize { get; set; }
        public int Status { get; set; }

        public RTemp(long iSNo, string strDBName, string strTblName, long lngIDFrom, long lngIDTo, long lngRecordsCount, long lngRecordsSize, long lngRestoredCount, long lngRestoredSize, int iStatus)
        {
            this.SNo = iSNo;
            this.DBName = strDBName;
            this.TableName = strTblName;
            this.ID_From = lngIDFrom;
            this.ID_To = lngIDTo;
            this.RecordsCount = lngRecordsCount;
            this.RecordsSize = lngRecordsSize;
            this.RestoredCount = lngRestoredCount;
            this.RestoredSize = lngRestoredSize;
            this.Status = iStatus;
        }
    }
}
