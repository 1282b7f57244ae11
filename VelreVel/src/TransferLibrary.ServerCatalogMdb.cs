/*
 * Copies one prepared row from the shared objDTtransfer table into the Catalog table of an OLE DB
 * database reached through the given connection string. The method builds an INSERT whose column
 * list grows by PatchName and Plugin only when the row has them, binds each value with empty text
 * turned into defaults, and runs the command under a lock on the instance. Two retry loops wrap
 * the work: the inner one re-runs the command on a record-lock error, and the outer one opens a
 * new connection when the database is held in an exclusive state; each waits MDB_DELAY between
 * tries, up to MDB_RETRY_COUNT times. After a successful insert of a row linked to a positive
 * BBCatID, the linked chunk record is updated through UpdateToBBCatalog, and with bSplit set,
 * catID is read back through GetCatalogID_Split. Besides objDTtransfer, the method reads and
 * writes instance fields such as BBExtension, BBCatID, the chunk counters, sTrans_DBError and
 * catID.
 */
using System;
using System.Linq;
using Xceed.Zip;
using Xceed.FileSystem;
using Xceed.Compression;
using System.IO;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Net.Mail;
using System.Net.Sockets;
using System.Data.SqlTypes;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.Security.AccessControl;
namespace VelreVel
{
    public partial class TransferLibrary
    {
        #region InsertPrimaryCatalogforServerTransfer_MDB(string sTransConnString, int count)
        /// <summary>
        /// Inserts the row at index count of objDTtransfer into the Catalog table. It returns true
        /// only when the insert wrote the row, and false when the insert failed after its retries.
        /// It also returns false when objDTtransfer is null or empty, or when opening the connection
        /// or building the query throws. An index past the last row throws inside the outer try and
        /// ends in false.
        /// </summary>
        private bool InsertPrimaryCatalogforServerTransfer_MDB(string sTransConnString, int count)
        {
            // Counts outer retries, taken when opening or using the connection fails because the
            // database is held in a state by another user. It is separate from SqlTryCount, which
            // counts record-lock retries of the command.
            int iSqlTryCount = 0;
            // Turns true when the row has a Plugin value, and is passed as the last argument of
            // every UpdateToBBCatalog call below.
            bool bBitLockerCat = false;
            // In the "DB" and "DB-Trans" log modes the method is timed with the shared swTransDB
            // stopwatch, which the return paths inside the using block stop and report. Other
            // modes skip the timing.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }
            // The "True" and "Trans" modes write verbose entries, including the full connection
            // string here and the full query text later.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_MDB().", 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> sTransConnString : " + sTransConnString, 0, 1);
            }
            // Outer retry loop: each pass creates a new connection. Only the exclusive-state error
            // in the outer catch loops back; every other path returns from inside.
            while (true)
            {
                // Declared per pass so the catch blocks can log whatever part of the query was
                // built before the failure. It stays empty if the failure came before building
                // started.
                string query = "";
                try
                {
                    using (OleDbConnection oCon = new OleDbConnection(sTransConnString))
                    {
                        if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                        {
                            oCon.Open();
                            // The column list and the Values list are built in step, with the same
                            // two optional entries, so the n-th column always matches the n-th
                            // placeholder.
                            query = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                            // PatchName is written only when the row holds text for it. DBNull
                            // gives an empty string from ToString, so a missing value and an empty
                            // one both leave the column out of the insert.
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            { }
                            else
                            {
                                query = query + "[PatchName], ";
                            }
                            query = query + "[FullPFolder], ";
                            // Plugin follows the same rule as PatchName, and a present value also
                            // sets bBitLockerCat for the chunk updates.
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            { }
                            else
                            {
                                bBitLockerCat = true;
                                query = query + "[Plugin], ";
                            }
                            query = query + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID], [HyperVCatID])";
                            query = query + " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                            // These checks repeat the two above on the same row, so the
                            // placeholders line up with the columns already listed.
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            { }
                            else
                            {
                                query = query + "@PatchName, ";
                            }
                            query = query + "@FullPFolder, ";
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            { }
                            else
                            {
                                query = query + "@Plugin, ";
                            }
                            query = query + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID)";
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                // Logged before any value is bound, so the entry shows
                                // placeholders rather than data.
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + query, 0, 1);
                            }
                            // Counts retries of the command after a record-lock error. It is
                            // declared inside the outer try, so it starts again at 0 on each outer
                            // pass.
                            int SqlTryCount = 0;
                            // Set once the insert has written the row; this is what the method returns.
                            bool rowInserted = false;
                            // Inner retry loop: a pass ends in the break below unless the catch
                            // sees a record-lock error with retries left. In that case continue
                            // builds a fresh command and binds every parameter again.
                            while (true)
                            {
                                using (OleDbCommand command = new OleDbCommand(query, oCon))
                                {
                                    try
                                    {
                                        // The OLE DB provider binds parameters by position, not by
                                        // name, so the AddWithValue calls must follow the
                                        // placeholder order of the query, including the two
                                        // optional ones.
                                        command.Parameters.AddWithValue("@DateStamp", objDTtransfer.Rows[count]["DateStamp"].ToString());
                                        // Numeric columns follow one pattern: empty text (or
                                        // DBNull) binds 0, and anything else goes through
                                        // Convert.ToInt32. Text that is not an integer throws,
                                        // lands in the catch below, and ends the row with false.
                                        if (objDTtransfer.Rows[count]["SetNameID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@SetNameID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"].ToString()));
                                        }
                                        command.Parameters.AddWithValue("@Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                        // Kept in the BBExtension field because the
                                        // UpdateToBBCatalog calls further down pass it along.
                                        BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();

                                        // In BMR mode the File value comes from the first two
                                        // characters of StoreName. For example, a StoreName
                                        // starting with "C_" gives "C:.VHD", while two characters
                                        // without an underscore are bound unchanged. A StoreName
                                        // shorter than two characters makes Substring throw.
                                        if (isBMR == true)
                                        {
                                            string sFileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            sFileName = sFileName.Substring(0, 2);
                                            if (sFileName.Contains("_"))
                                            {
                                                sFileName = sFileName.Replace("_", ":.VHD");
                                            }
                                            command.Parameters.AddWithValue("@File", sFileName);
                                        }
                                        else
                                            command.Parameters.AddWithValue("@File", objDTtransfer.Rows[count]["File"].ToString());
                                        // Restore is always bound as 0 for a newly inserted row.
                                        command.Parameters.AddWithValue("@Restore", 0);
                                        if (objDTtransfer.Rows[count]["Status"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@Status", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Status", Convert.ToInt32(objDTtransfer.Rows[count]["Status"].ToString()));
                                        }
                                        command.Parameters.AddWithValue("@Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());
                                        //File name
                                        if (isBMR == true)
                                        {
                                            // Filename in BMR mode repeats the File derivation but
                                            // inserts a lower-case extension, so "C_" gives
                                            // "C:.vhd" here.
                                            string sFileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            sFileName = sFileName.Substring(0, 2);
                                            if (sFileName.Contains("_"))
                                            {
                                                sFileName = sFileName.Replace("_", ":.vhd");
                                            }
                                            command.Parameters.AddWithValue("@Filename", sFileName);
                                        }
                                        else
                                        {
                                            // For an Exchange Server plugin row, the ExchFileName
                                            // column takes precedence when it has text. Every
                                            // other row uses Filename.
                                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) &&
                                                objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                            {
                                                if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                                {
                                                    command.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                                }
                                                else
                                                {
                                                    command.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                                }
                                            }
                                            else
                                                command.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                        if (objDTtransfer.Rows[count]["StoreMethod"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@StoreMethod", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objDTtransfer.Rows[count]["StoreMethod"].ToString()));
                                        }
                                        command.Parameters.AddWithValue("@StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());
                                        // The two size columns go through Convert.ToInt64, so
                                        // values beyond the Int32 range are kept. Empty text still
                                        // binds 0.
                                        if (objDTtransfer.Rows[count]["OrigSize"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@OrigSize", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objDTtransfer.Rows[count]["OrigSize"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["PrepSize"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@PrepSize", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objDTtransfer.Rows[count]["PrepSize"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["PrepResult"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@PrepResult", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objDTtransfer.Rows[count]["PrepResult"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["TrfResult"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@TrfResult", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objDTtransfer.Rows[count]["TrfResult"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["EncryptMethod"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@EncryptMethod", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objDTtransfer.Rows[count]["EncryptMethod"].ToString()));
                                        }
                                        command.Parameters.AddWithValue("@SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());
                                        if (objDTtransfer.Rows[count]["Patch"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@Patch", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Patch", Convert.ToInt32(objDTtransfer.Rows[count]["Patch"].ToString()));
                                        }
                                        // PatchName added condition
                                        if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                        { }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());
                                        }
                                        command.Parameters.AddWithValue("@FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());
                                        // Plugin added condition
                                        if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                        { }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                        }
                                        // These text columns are bound as their string form
                                        // without defaults, so DBNull becomes an empty string.
                                        command.Parameters.AddWithValue("@BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());
                                        command.Parameters.AddWithValue("@DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                        command.Parameters.AddWithValue("@DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());
                                        command.Parameters.AddWithValue("@ModifiedDate", objDTtransfer.Rows[count]["ModifiedDate"].ToString());
                                        if (objDTtransfer.Rows[count]["PatchResult"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@PatchResult", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objDTtransfer.Rows[count]["PatchResult"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@LPathID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()));
                                        }
                                        command.Parameters.AddWithValue("@PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());
                                        command.Parameters.AddWithValue("@ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());
                                        //FileIndex
                                        int iLPathId = 0;
                                        // FileIndex is derived from the folder part of the row's
                                        // FileName. An empty FileName makes the FileInfo
                                        // constructor throw, which the catch below turns into a
                                        // false result.
                                        FileInfo finfo = new FileInfo(objDTtransfer.Rows[count]["FileName"].ToString());
                                        string sDirFolder = finfo.DirectoryName;
                                        try
                                        {
                                            // Empty text, zero and negative LPathID values all
                                            // leave iLPathId at 0, and a parse failure here is
                                            // only logged.
                                            if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                            {
                                                iLPathId = 0;
                                            }
                                            else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0)
                                            {
                                                iLPathId = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                            }
                                            else
                                            {
                                                iLPathId = 0;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(LPathID)). Exc -- " + ex.Message.ToString(), 0, 1);
                                            iLPathId = 0;
                                        }
                                        // With a positive LPathID, FileIndex is 0. Otherwise it is
                                        // the length of the trimmed folder text, with a
                                        // three-character root folder mapped to 2. For example,
                                        // "D:\Data\a.txt" has folder "D:\Data" and gives 7, while
                                        // "C:\a.txt" has folder "C:\" and gives 2. In both cases
                                        // the value is the folder length without a trailing
                                        // separator.
                                        if (iLPathId > 0)
                                        {
                                            command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                        }
                                        else
                                        {
                                            if (sDirFolder.Trim().Length == 3)
                                            {
                                                command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(sDirFolder.Trim().Length.ToString()));
                                            }
                                        }
                                        // strVersion is an instance field, so every row inserted
                                        // by this object gets the same FileVersion.
                                        command.Parameters.AddWithValue("@FileVersion", strVersion);
                                        // Split is bound as the string "0" when empty. Otherwise
                                        // Convert.ToBoolean accepts only "True" or "False" in any
                                        // letter case, and other text such as "1" throws into the
                                        // catch below.
                                        if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                            command.Parameters.AddWithValue("@Split", "0");
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["BitBackupModule"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@BitBackupModule", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(objDTtransfer.Rows[count]["BitBackupModule"].ToString()));
                                        }
                                        // SplitCount uses the same empty-to-0 rule as the other
                                        // integer columns.
                                        if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                            command.Parameters.AddWithValue("@SplitCount", 0);
                                        else
                                            command.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));
                                        command.Parameters.AddWithValue("@CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());
                                        if (objDTtransfer.Rows[count]["S3ID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@S3ID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@S3ID", Convert.ToInt32(objDTtransfer.Rows[count]["S3ID"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["ODID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@ODID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@ODID", Convert.ToInt32(objDTtransfer.Rows[count]["ODID"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["GDID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@GDID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@GDID", Convert.ToInt32(objDTtransfer.Rows[count]["GDID"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["DBXID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@DBXID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@DBXID", Convert.ToInt32(objDTtransfer.Rows[count]["DBXID"].ToString()));
                                        }
                                        // The drive file ids are bound as text with no default.
                                        command.Parameters.AddWithValue("@OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());
                                        command.Parameters.AddWithValue("@GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());
                                        // The BBCatID and HyperVCatID placeholders take text, with
                                        // "0" for an empty value, while OneDriveDownloadFileID
                                        // stays an empty string.
                                        if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@BBCatID", "0");
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());
                                        }

                                        if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@OneDriveDownloadFileID", objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString());
                                        }
                                        if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["HyperVCatID"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@HyperVCatID", "0");
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@HyperVCatID", objDTtransfer.Rows[count]["HyperVCatID"].ToString());
                                        }


                                        // The chunk fields are shared instance state. Clearing
                                        // them before each row keeps values from a previous row
                                        // out of the update calls below.
                                        BBCatID = 0;
                                        TotalChunckCount = 0;
                                        TotalChunckTransferCount = 0;
                                        BBOrigName = "";
                                        // A DBNull or empty BBCatID becomes 0. Only rows with a
                                        // positive BBCatID touch the chunk bookkeeping.
                                        BBCatID = string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);
                                        if (BBCatID > 0)
                                        {
                                            // SelectFromBBCatalog receives the id and the
                                            // connection string. The chunk counters, BBOrigName
                                            // and BBCatIDStatus read after the insert are whatever
                                            // state the instance holds when it returns.
                                            SelectFromBBCatalog(BBCatID, sTransConnString);
                                        }// if (BBCatID > 0)

                                        int iResult = 0;
                                        // Need to thread lock to resolve catalog locked issue
                                        lock (this)
                                        {
                                            // The timeout comes from intCommandTimeOut.
                                            // ExecuteNonQuery returns the affected row count, and
                                            // any nonzero count is taken as success.
                                            command.CommandTimeout = intCommandTimeOut;
                                            iResult = command.ExecuteNonQuery();
                                        }
                                        // Set before the chunk updates, and the catch below does
                                        // not reset it.
                                        rowInserted = iResult != 0;
                                        if (iResult != 0)
                                        {
                                            if (BBCatID > 0)
                                            {
                                                // Each successful row adds one transferred chunk.
                                                // When BBCatIDStatus is 1 and the count reaches
                                                // TotalChunckCount (for example the third chunk of
                                                // three), the record is updated twice, with the flag
                                                // pair false,true and then true,false. Every other
                                                // case makes one update with both flags false.
                                                TotalChunckTransferCount = TotalChunckTransferCount + 1;
                                                if (BBCatIDStatus == 1)
                                                {
                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnString, bBitLockerCat);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnString, bBitLockerCat);
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, bBitLockerCat);
                                                    }
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, bBitLockerCat);
                                                }
                                            }
                                        }
                                        command.Dispose();
                                    }
                                    catch (Exception exp)
                                    {
                                        // Only a record-lock message is retried, after sleeping
                                        // MDB_DELAY, and matching is done on the lower-cased
                                        // message text. Once SqlTryCount reaches MDB_RETRY_COUNT,
                                        // the error falls through to the logging below.
                                        if (exp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {

                                            if (SqlTryCount < MDB_RETRY_COUNT)
                                            {
                                                System.Threading.Thread.Sleep(MDB_DELAY);
                                                SqlTryCount++;
                                                continue;
                                            }
                                        }
                                        // Resource, unspecified and lock failures are also written
                                        // to the session info. All failures are logged, and the
                                        // method then returns false after the break.
                                        if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")
                                            || exp.Message.ToString().ToLower().Contains("unspecified error"))
                                            || (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                        {
                                            // The message is kept in the shared sTrans_DBError
                                            // field, so only the latest such error remains there.
                                            sTrans_DBError = (exp.Message.ToString());
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        // The log entries include the connection string and the
                                        // query text as built so far.
                                        WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB()). Ex -- " + exp.Message.ToString(), 0, 1);
                                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + sTransConnString, 0, 1);
                                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + query, 0, 1);
                                    }
                                }
                                // Reached after success and after every failure that is not
                                // retried, so the inner loop makes at most MDB_RETRY_COUNT + 1
                                // passes per outer pass.
                                break;
                            }
                            // The connection is closed explicitly inside the using block. A
                            // failure here is sorted by the same three error texts and logged, and
                            // does not change the result.
                            try
                            {
                                oCon.Close();
                                oCon.Dispose();
                            }
                            catch (Exception ex)
                            {
                                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")
                                    || ex.Message.ToString().ToLower().Contains("unspecified error"))
                                    || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                {
                                    sTrans_DBError = (ex.Message.ToString());
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1);
                            }
                            try
                            {
                                // With bSplit set, catID is read back by SetNameID, StoreName and
                                // Extension after the connection is closed. This runs whether or
                                // not the insert succeeded, and any exception is swallowed without
                                // changing the result.
                                if (bSplit)
                                {
                                    catID = GetCatalogID_Split(Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"]), objDTtransfer.Rows[count]["Storename"].ToString(), objDTtransfer.Rows[count]["Extension"].ToString());
                                    WriteLogFile("Catalog ID" + catID.ToString(), 3, 1);
                                }
                            }
                            catch (Exception)
                            {

                            }
                            // Closes the timing begun at entry; the blank entry separates this
                            // call from the next in the log.
                            if (strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                swTransDB.Stop();
                                string sEllapsedTime = (FormattedTimeFromMilliSecond(swTransDB.Elapsed));
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => swTransDB : " + sEllapsedTime, 0, 0);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => End.", 0, 0);
                                WriteLogFile(" ", 0, 0);
                            }
                            // False here means the insert affected no rows, or failed after the
                            // lock retries, or failed for another reason caught by the inner
                            // catch.
                            return rowInserted;
                        }
                        else
                        {
                            // Empty or null objDTtransfer: nothing is opened, and the method stops
                            // the timer and returns false.
                            if (strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                swTransDB.Stop();
                                string sEllapsedTime = (FormattedTimeFromMilliSecond(swTransDB.Elapsed));
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => swTransDB : " + sEllapsedTime, 0, 0);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => End.", 0, 0);
                                WriteLogFile(" ", 0, 0);
                            }
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exclusive-state error, raised when another user holds the database,
                    // restarts the outer loop with a new connection after MDB_DELAY. This happens
                    // up to MDB_RETRY_COUNT times, and the counter is not reset within one call.
                    if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (iSqlTryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            iSqlTryCount++;
                            continue;
                        }
                        // Once those retries are spent, the message is checked against the same
                        // three error texts before logging, then the method returns false.
                        if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")
                            || ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                        {
                            sTrans_DBError = (ex.Message.ToString());
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(1)).. Ex -- " + ex.Message.ToString(), 0, 1);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + sTransConnString, 0, 1);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + query, 0, 1);
                        return false;
                    }
                    // Any other exception from opening the connection or reading the row ends the
                    // call. Known resource, unspecified and lock errors go to the session info,
                    // every error is logged with the connection string and query, and the result
                    // is false.
                    if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")
                        || ex.Message.ToString().ToLower().Contains("unspecified error"))
                        || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                    {
                        sTrans_DBError = (ex.Message.ToString());
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(2)).. Ex -- " + ex.Message.ToString(), 0, 1);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + sTransConnString, 0, 1);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + query, 0, 1);
                    return false;
                }
            }
        }
        #endregion
    }
}
