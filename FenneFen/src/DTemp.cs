/*
 * Holds one row of per-table record statistics: a serial number, the database and table names, an
 * ID range, record and deleted counts and sizes, a status and a retry flag.
 */
namespace FenneFen { 
    public class DTemp{
        public long SNo { get; set; }
        public string DBName { get; set; }
        public string TableName { get; set; }
        public long ID_From { get; set; }
        public long ID_To { get; set; }        
        public long RecordsCount { get; set; }
        public long RecordsSize { get; set; }
        public long DeletedCount { get; set; }
        public long DeletedSize { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Neither constructor sets Retry, so it stays false until a caller sets it.
        /// </summary>
        public bool Retry { get; set; } = false;

        /// <summary>
        /// Leaves the numbers at 0 and the names null.
        /// </summary>
        public DTemp(){ }
        public DTemp(long iSNo, string strDBName, string strTblName, long lngIDFrom, long lngIDTo, long lngRecordsCount, long lngRecordsSize, long lngDeletedCount, long lngDeletedSize, int sStatus)
        {
            this.SNo = iSNo;
            this.DBName = strDBName;   
            this.TableName = strTblName;
            this.ID_From = lngIDFrom;
            this.ID_To = lngIDTo;
            this.RecordsCount = lngRecordsCount;
            this.RecordsSize = lngRecordsSize;
            this.DeletedCount = lngDeletedCount;
            this.DeletedSize = lngDeletedSize;
            this.Status = sStatus;
        }
    }
}
