/*
 * Copies one set's temporary catalog rows from a batch database into the Catalog table of a
 * transfer database over OleDb. The single method reads the rows through
 * GetCatalogTempRecordsforBatch and builds and runs one parameterized INSERT per row. Rows with a
 * BBCatID also get chunk bookkeeping through SelectFromBBCatalog and UpdateToBBCatalog, split rows
 * get a catalog ID lookup, and last the temp record is removed through
 * DeleteCatalogTempforTranspBatch_MDB. It shares class fields with those helpers, among them
 * BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, BBCatIDStatus,
 * catID and sTrans_DBError, so their values depend on the order of these steps within a row.
 * Errors are told apart by the text of their messages: lock errors on an INSERT and database-state
 * errors on the whole pass are retried after MDB_DELAY, and three known texts are also passed to
 * WriteBackupErrorinSessioninfo.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region Insert and Delete operations of Catalog
        /// <summary>
        /// Moves every temporary catalog row of set setID from the batch database into the Catalog
        /// table of the transfer database, one row at a time. Each row's temp record is deleted
        /// only after its insert succeeds. Returns true once the row list has been walked, even if single
        /// inserts failed. Returns false when the temp table is null or empty, or when the outer
        /// catch gives up.
        /// </summary>
        bool InsertPrimaryCatalogforTransBatch_MDB(string sBatchConnString, int setID, string sTransConnString)
        {
            // Becomes true the first time any row has a non-empty Plugin and is never set back to
            // false within this call, so every later row, with or without a plugin of its own,
            // passes true to UpdateToBBCatalog.
            bool bIsOneDriveProvider = false;

            // With strNpLog set to DB or DB-Trans, timing is logged: the stopwatch started here is
            // stopped and its elapsed time written just before the two normal returns. The returns
            // from the outer catch neither stop it nor write the End line.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_MDB() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            // With strNpLog set to True or Trans, both connection strings are written here, and
            // later the SQL text of each row's INSERT. The two strNpLog groups hold different
            // values, so one call logs either timing or this detail, never both.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_MDB().", 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> sTransConnString : " + sTransConnString, 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> sBatchConnString : " + sBatchConnString, 0, 1, 0, "");
            }
            // icount counts retries of the whole pass after a database-state error reaches the
            // outer catch. j counts retries of single INSERTs after a lock error. Both start at
            // zero once per call.
            int icount = 0;
            // j is not reset per row or when the outer loop starts over, so MDB_RETRY_COUNT limits
            // lock retries for the entire call. Once earlier rows have used them up, a lock error
            // on a later row skips that row at once.
            int j = 0;
            // Every pass ends in a return except the outer catch's retry, which comes back here to
            // create a fresh connection and read the temp rows again from scratch.
            while (true)
            {
                try
                {
                    // The connection is created once per pass but opened at the top of each row
                    // and closed after that row's INSERT attempts. The split lookup and the temp
                    // delete for the row run after it has been closed.
                    using (OleDbConnection objcn = new OleDbConnection(sTransConnString))
                    {
                        DataTable objdt = new DataTable();
                        // The result may be null. Null and zero rows both lead to the false return
                        // below, without the connection ever being opened.
                        objdt = GetCatalogTempRecordsforBatch(sBatchConnString, setID);
                        // sql keeps the last statement built, and the inner catch writes it to the
                        // log when an attempt fails.
                        string sql = "";

                        if (objdt != null)
                        {
                            if (objdt.Rows.Count > 0)
                            {
                                // Rows are handled in table order, and each stands alone: a failed
                                // insert on one row is logged and the loop goes on with the next.
                                for (int i = 0; i < objdt.Rows.Count; i++)
                                {
                                    // Open is called for every row and paired with the Close after
                                    // the retry loop. An exception here is not caught per row but
                                    // reaches the outer catch, which may restart the whole pass.
                                    objcn.Open();
                                    // The statement is rebuilt for each row because PatchName and
                                    // Plugin are listed only when that row has a value for them,
                                    // so rows of one set can produce INSERTs with different column
                                    // lists. The tests on those two columns in the column list,
                                    // the VALUES list and the parameter adds further down must
                                    // stay in step.
                                    sql = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                                    // DBNull.ToString() gives an empty string, so a missing
                                    // PatchName also leaves the column out of the statement, and
                                    // no value is written to it.
                                    if (string.IsNullOrEmpty(objdt.Rows[i]["PatchName"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        sql = sql + "[PatchName], ";
                                    }
                                    sql = sql + "[FullPFolder], ";
                                    // A non-empty Plugin both adds the column and marks the whole
                                    // call as having a plugin, through bIsOneDriveProvider.
                                    if (string.IsNullOrEmpty(objdt.Rows[i]["Plugin"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        bIsOneDriveProvider = true;
                                        sql = sql + "[Plugin], ";
                                    }
                                    sql = sql + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID])";
                                    // OleDb binds parameters by position, not by their @names, so
                                    // this VALUES list and the AddWithValue calls below must
                                    // follow the column list exactly. With both optional columns
                                    // present the statement has 43 columns, and with neither it
                                    // has 41.
                                    sql = sql + " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                                    if (string.IsNullOrEmpty(objdt.Rows[i]["PatchName"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        sql = sql + "@PatchName, ";
                                    }
                                    sql = sql + "@FullPFolder, ";
                                    if (string.IsNullOrEmpty(objdt.Rows[i]["Plugin"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        sql = sql + "@Plugin, ";
                                    }
                                    sql = sql + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID)";
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        // The SQL text is logged once per row, before the retry
                                        // loop, so retries of that row do not log it again.
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + sql, 0, 1, 0, "");
                                    }
                                    // bSplit and bInserted live outside the retry loop because
                                    // they are read after it: bSplit decides the split catalog
                                    // lookup and bInserted decides whether the temp row is
                                    // deleted. A row whose attempts all fail keeps bInserted
                                    // false, and its temp record stays in the batch database.
                                    bool bSplit = false;
                                    bool bInserted = false;
                                    // Each pass builds a new command and adds every parameter from
                                    // scratch. Only a lock error with retries left loops back
                                    // here; every other outcome reaches a break.
                                    while (true)
                                    {
                                        using (OleDbCommand cmd = new OleDbCommand(sql, objcn))
                                        {
                                            try
                                            {
                                                // DateStamp, like the other text columns, is passed
                                                // in the row value's string form, so a DBNull value
                                                // becomes an empty string.
                                                cmd.Parameters.AddWithValue("@DateStamp", objdt.Rows[i]["DateStamp"].ToString());
                                                // Numeric columns follow one pattern: an empty
                                                // string, which is also what DBNull gives, becomes
                                                // 0, and anything else goes through Convert.ToInt32.
                                                // Text that is not a whole number, such as 12.5,
                                                // throws FormatException, which the inner catch
                                                // logs, leaving this row uninserted and its temp
                                                // record in place.
                                                if (objdt.Rows[i]["SetNameID"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@SetNameID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objdt.Rows[i]["SetNameID"].ToString()));
                                                }
                                                cmd.Parameters.AddWithValue("@Extension", objdt.Rows[i]["Extension"].ToString());
                                                // BBExtension is a class field that
                                                // UpdateToBBCatalog receives after the insert, so it
                                                // has to hold this row's extension before that call.
                                                // It is set again on every retry.
                                                BBExtension = objdt.Rows[i]["Extension"].ToString();//Added for Bitbackup V2 CR.
                                                // When isBMR is set, File is not copied but taken
                                                // from the first two characters of StoreName. A
                                                // StoreName beginning with C_ gives C_, which
                                                // becomes C:.VHD, and two characters without an
                                                // underscore pass unchanged. A StoreName shorter
                                                // than two characters makes Substring throw, which
                                                // the inner catch treats as a failed row.
                                                if (isBMR)
                                                {
                                                    string strsplit = objdt.Rows[i]["StoreName"].ToString();
                                                    strsplit = strsplit.Substring(0, 2);
                                                    if (strsplit.Contains("_"))
                                                    {
                                                        strsplit = strsplit.Replace("_", ":" + ".VHD");
                                                    }
                                                    cmd.Parameters.AddWithValue("@File", strsplit);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@File", objdt.Rows[i]["File"].ToString());
                                                }
                                                // Restore is written as 0 for every row, whatever
                                                // the temp table holds.
                                                cmd.Parameters.AddWithValue("@Restore", 0);
                                                if (objdt.Rows[i]["Status"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@Status", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(objdt.Rows[i]["Status"].ToString()));
                                                }
                                                cmd.Parameters.AddWithValue("@Attributes", objdt.Rows[i]["Attributes"].ToString());
                                                // Filename repeats the StoreName rule used for File
                                                // and differs only in the lower-case .vhd, so a
                                                // StoreName beginning with C_ gives C:.vhd here.
                                                if (isBMR)
                                                {
                                                    string strfilename = objdt.Rows[i]["StoreName"].ToString();
                                                    strfilename = strfilename.Substring(0, 2);
                                                    if (strfilename.Contains("_"))
                                                    {
                                                        strfilename = strfilename.Replace("_", ":" + ".vhd");
                                                    }
                                                    cmd.Parameters.AddWithValue("@Filename", strfilename);
                                                }
                                                else
                                                {
                                                    // Outside BMR, a row whose Plugin is exactly
                                                    // Exchange Server takes Filename from ExchFileName
                                                    // when that column is non-empty. Every other row,
                                                    // and Exchange rows without an ExchFileName, use
                                                    // Filename.
                                                    if (!string.IsNullOrEmpty(objdt.Rows[i]["Plugin"].ToString()) && objdt.Rows[i]["Plugin"].ToString() == "Exchange Server")
                                                    {
                                                        if (!string.IsNullOrEmpty(objdt.Rows[i]["ExchFileName"].ToString()))
                                                        {
                                                            cmd.Parameters.AddWithValue("@Filename", objdt.Rows[i]["ExchFileName"].ToString());
                                                        }
                                                        else
                                                        {
                                                            cmd.Parameters.AddWithValue("@Filename", objdt.Rows[i]["Filename"].ToString());
                                                        }
                                                    }
                                                    else
                                                    {
                                                        cmd.Parameters.AddWithValue("@Filename", objdt.Rows[i]["Filename"].ToString());
                                                    }
                                                }
                                                if (objdt.Rows[i]["StoreMethod"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@StoreMethod", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objdt.Rows[i]["StoreMethod"].ToString()));
                                                }
                                                cmd.Parameters.AddWithValue("@StoreName", objdt.Rows[i]["StoreName"].ToString());
                                                if (objdt.Rows[i]["LongPathID"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@LongPathID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@LongPathID", Convert.ToInt32(objdt.Rows[i]["LongPathID"].ToString()));
                                                }
                                                // OrigSize and PrepSize go through Convert.ToInt64,
                                                // so sizes beyond the Int32 range are kept. The
                                                // other numeric columns use Int32 and throw
                                                // OverflowException above 2147483647, which fails
                                                // the row like any other conversion error.
                                                if (objdt.Rows[i]["OrigSize"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@OrigSize", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objdt.Rows[i]["OrigSize"].ToString()));
                                                }
                                                if (objdt.Rows[i]["PrepSize"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@PrepSize", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objdt.Rows[i]["PrepSize"].ToString()));
                                                }
                                                if (objdt.Rows[i]["PrepResult"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@PrepResult", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objdt.Rows[i]["PrepResult"].ToString()));
                                                }
                                                if (objdt.Rows[i]["TrfResult"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@TrfResult", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objdt.Rows[i]["TrfResult"].ToString()));
                                                }
                                                if (objdt.Rows[i]["EncryptMethod"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@EncryptMethod", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objdt.Rows[i]["EncryptMethod"].ToString()));
                                                }
                                                cmd.Parameters.AddWithValue("@SubFolder", objdt.Rows[i]["SubFolder"].ToString());
                                                if (objdt.Rows[i]["Patch"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@Patch", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@Patch", Convert.ToInt32(objdt.Rows[i]["Patch"].ToString()));
                                                }
                                                if (string.IsNullOrEmpty(objdt.Rows[i]["PatchName"].ToString()))
                                                {
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@PatchName", objdt.Rows[i]["PatchName"].ToString());
                                                }
                                                cmd.Parameters.AddWithValue("@FullPFolder", objdt.Rows[i]["FullPFolder"].ToString());
                                                if (string.IsNullOrEmpty(objdt.Rows[i]["Plugin"].ToString()))
                                                {
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@Plugin", objdt.Rows[i]["Plugin"].ToString());
                                                }
                                                cmd.Parameters.AddWithValue("@BackupLocation", objdt.Rows[i]["BackupLocation"].ToString());
                                                cmd.Parameters.AddWithValue("@DependentFolder", objdt.Rows[i]["DependentFolder"].ToString());
                                                cmd.Parameters.AddWithValue("@DependentSN", objdt.Rows[i]["DependentSN"].ToString());
                                                cmd.Parameters.AddWithValue("@ModifiedDate", objdt.Rows[i]["ModifiedDate"].ToString());
                                                if (objdt.Rows[i]["PatchResult"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@PatchResult", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objdt.Rows[i]["PatchResult"].ToString()));
                                                }
                                                if (objdt.Rows[i]["LPathID"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@LPathID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objdt.Rows[i]["LPathID"].ToString()));
                                                }
                                                // PartialPurge and ProcessStage are passed as text
                                                // without the empty-to-0 rule, so an empty value is
                                                // sent as an empty string.
                                                cmd.Parameters.AddWithValue("@PartialPurge", objdt.Rows[i]["PartialPurge"].ToString());
                                                cmd.Parameters.AddWithValue("@ProcessStage", objdt.Rows[i]["ProcessStage"].ToString());
                                                int iStored = 0;

                                                // FileIndex is the trimmed length of the file's
                                                // directory path. For example, "C:\Data\a.txt" gives
                                                // "C:\Data", so the index is 7. A drive root such as
                                                // "C:\" has length 3 and is stored as 2 instead. An
                                                // empty FileName or a root path (no directory) gives
                                                // 0, and the row is still inserted.
                                                String directoryName = null;
                                                // The index is computed from the temp row's FileName
                                                // column, not from the @Filename value chosen above,
                                                // so BMR and Exchange rows still index the stored
                                                // path. Any exception raised by FileInfo is
                                                // swallowed and handled like a missing directory.
                                                try { directoryName = new FileInfo(objdt.Rows[i]["FileName"].ToString()).DirectoryName; }
                                                catch (Exception) { }
                                                if (iStored > 0 || directoryName == null)
                                                {
                                                    cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32("0"));
                                                }
                                                else
                                                {
                                                    if (directoryName.Trim().Length == 3)
                                                    {
                                                        cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32("2"));
                                                    }
                                                    else
                                                    {
                                                        cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(directoryName.Trim().Length.ToString()));
                                                    }
                                                }
                                                // FileVersion comes from the class field strVersion,
                                                // so every row inserted in this call gets the same
                                                // value.
                                                cmd.Parameters.AddWithValue("@FileVersion", strVersion);
                                                // bSplit is cleared on each attempt so that a retry,
                                                // or a row with an empty Split, cannot keep an
                                                // earlier attempt's value. A non-empty Split must
                                                // read True or False in any letter case, since
                                                // Convert.ToBoolean rejects other text such as 1
                                                // with a FormatException. An empty Split is sent as
                                                // the string 0.
                                                bSplit = false;
                                                if (string.IsNullOrEmpty(objdt.Rows[i]["Split"].ToString()))
                                                    cmd.Parameters.AddWithValue("@Split", "0");
                                                else
                                                {
                                                    bSplit = Convert.ToBoolean(objdt.Rows[i]["Split"].ToString());
                                                    cmd.Parameters.AddWithValue("@Split", bSplit);
                                                }
                                                if (objdt.Rows[i]["BitBackupModule"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@BitBackupModule", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(objdt.Rows[i]["BitBackupModule"].ToString()));
                                                }

                                                // SplitCount, S3ID, ODID, GDID and DBXID use the
                                                // same empty-to-0 rule as BitBackupModule above.
                                                // CloudBackupLocation, OneDriveFileID and
                                                // GoogleDriveFileID are copied as text.
                                                if (objdt.Rows[i]["SplitCount"].ToString() == "")
                                                    cmd.Parameters.AddWithValue("@SplitCount", 0);
                                                else
                                                    cmd.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(objdt.Rows[i]["SplitCount"].ToString()));
                                                cmd.Parameters.AddWithValue("@CloudBackupLocation", objdt.Rows[i]["CloudBackupLocation"].ToString());
                                                if (objdt.Rows[i]["S3ID"].ToString() == "")
                                                {

                                                    cmd.Parameters.AddWithValue("@S3ID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@S3ID", Convert.ToInt32(objdt.Rows[i]["S3ID"].ToString()));
                                                }
                                                if (objdt.Rows[i]["ODID"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@ODID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@ODID", Convert.ToInt32(objdt.Rows[i]["ODID"].ToString()));
                                                }
                                                if (objdt.Rows[i]["GDID"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@GDID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@GDID", Convert.ToInt32(objdt.Rows[i]["GDID"].ToString()));
                                                }
                                                if (objdt.Rows[i]["DBXID"].ToString() == "")
                                                {
                                                    cmd.Parameters.AddWithValue("@DBXID", 0);
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@DBXID", Convert.ToInt32(objdt.Rows[i]["DBXID"].ToString()));
                                                }
                                                cmd.Parameters.AddWithValue("@OneDriveFileID", objdt.Rows[i]["OneDriveFileID"].ToString());
                                                cmd.Parameters.AddWithValue("@GoogleDriveFileID", objdt.Rows[i]["GoogleDriveFileID"].ToString());
                                                // BBCatID is sent to the INSERT as text, with 0 for
                                                // an empty value, while the same column is parsed to
                                                // a number just below for the chunk bookkeeping.
                                                if (string.IsNullOrEmpty(objdt.Rows[i]["BBCatID"].ToString()))
                                                {
                                                    cmd.Parameters.AddWithValue("@BBCatID", "0");
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@BBCatID", objdt.Rows[i]["BBCatID"].ToString());
                                                }
                                                //broken chunck of OneDrive file was maintaining for Google drive successful file
                                                if (string.IsNullOrEmpty(objdt.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                                {
                                                    cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", objdt.Rows[i]["OneDriveDownloadFileID"].ToString());
                                                }

                                                //upload to google drive failed
                                                //Update the catalogs
                                                //Eload stacked table memory issue and failed 
                                                BBCatID = 0;
                                                // These shared fields are cleared before the lookup
                                                // so that counts or a name left by an earlier row
                                                // cannot carry into this row if SelectFromBBCatalog
                                                // leaves them unchanged. BBCatIDStatus is not
                                                // cleared here and keeps whatever value it last had.
                                                TotalChunckCount = 0;
                                                TotalChunckTransferCount = 0;
                                                BBOrigName = "";
                                                // A null or empty BBCatID is 0. Only rows with a
                                                // positive ID are looked up here, before the insert,
                                                // and only those take part in the chunk bookkeeping
                                                // after it.
                                                BBCatID = string.IsNullOrEmpty(objdt.Rows[i]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(objdt.Rows[i]["BBCatID"]);
                                                if (BBCatID > 0)
                                                {
                                                    // The lookup runs before the INSERT and again on
                                                    // every retry of the row, each time after the field
                                                    // reset above.
                                                    SelectFromBBCatalog(BBCatID, sTransConnString);

                                                }
                                                int icommandsuccess = 0;

                                                // intCommandTimeOut sets how many seconds the INSERT
                                                // may run before OleDb gives up with an exception,
                                                // which the inner catch handles.
                                                cmd.CommandTimeout = intCommandTimeOut;
                                                icommandsuccess = cmd.ExecuteNonQuery();
                                                // bInserted is set straight after the insert and
                                                // before the chunk bookkeeping. An exception from
                                                // UpdateToBBCatalog that is not retried therefore
                                                // leaves the row counted as inserted, and its temp
                                                // record is still deleted.
                                                bInserted = icommandsuccess != 0;
                                                if (icommandsuccess != 0)
                                                {
                                                    // Each successful insert of a row with a positive
                                                    // BBCatID counts as one more transferred chunk. For
                                                    // example, if TotalChunckCount is 3 and
                                                    // TotalChunckTransferCount is 2 after the lookup,
                                                    // the increment makes it 3, and with BBCatIDStatus 1
                                                    // the counts match, so UpdateToBBCatalog runs twice,
                                                    // first with the flags false,true and then
                                                    // true,false. At 1 of 3, or with any status other
                                                    // than 1, it runs once with false,false.
                                                    if (BBCatID > 0)
                                                    {
                                                        TotalChunckTransferCount = TotalChunckTransferCount + 1;
                                                        if (BBCatIDStatus == 1)
                                                        {
                                                            if (TotalChunckCount == TotalChunckTransferCount)
                                                            {
                                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnString, bIsOneDriveProvider);
                                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnString, bIsOneDriveProvider);
                                                            }
                                                            else
                                                            {
                                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, bIsOneDriveProvider);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, bIsOneDriveProvider);
                                                        }
                                                    }
                                                }
                                                // Dispose has its own try, so a failure there is
                                                // logged without reaching the outer catch of the
                                                // attempt, and the row still counts as inserted.
                                                try { cmd.Dispose(); }
                                                catch (Exception ex)
                                                {
                                                    // These three message texts, compared in lower case,
                                                    // are the ones recorded in sTrans_DBError and passed
                                                    // to WriteBackupErrorinSessioninfo throughout this
                                                    // method. Any other error is only written to the
                                                    // log.
                                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                    {
                                                        sTrans_DBError = ex.Message.ToString();
                                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                    }
                                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(command.Dispose)). Exx -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                }
                                                // Leaves the retry loop after a completed attempt,
                                                // whether or not ExecuteNonQuery reported a row.
                                                break;
                                            }
                                            catch (Exception iex)
                                            {
                                                // Only a lock error is retried: while j is below
                                                // MDB_RETRY_COUNT the thread sleeps MDB_DELAY, and
                                                // continue rebuilds the command and all its
                                                // parameters. For example, with a retry count of 3,
                                                // the fourth lock error in the call, on any row,
                                                // falls through to the logging below.
                                                if (iex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    if (j < MDB_RETRY_COUNT)
                                                    {
                                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                                        j++;
                                                        continue;
                                                    }
                                                    // Here the message is already known to contain the
                                                    // lock text, so this test always passes, and an
                                                    // exhausted lock retry is always recorded in
                                                    // sTrans_DBError.
                                                    if (iex.Message.ToString().ToLower().Contains("system resource exceeded") || iex.Message.ToString().ToLower().Contains("unspecified error") || iex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                    {
                                                        sTrans_DBError = iex.Message.ToString();
                                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                    }
                                                    // Both connection strings and the failing SQL are
                                                    // logged, but the parameter values are not.
                                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(1)). Ex -- " + iex.Message.ToString(), 0, 1, 0, "");
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + sTransConnString, 0, 1, 0, "");
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + sBatchConnString, 0, 1, 0, "");
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Query : " + sql, 0, 1, 0, "");
                                                }
                                                else
                                                {
                                                    // Any other failure, including a conversion error
                                                    // while adding parameters, is logged once and not
                                                    // retried, and the row is skipped.
                                                    if (iex.Message.ToString().ToLower().Contains("system resource exceeded") || iex.Message.ToString().ToLower().Contains("unspecified error") || iex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                    {
                                                        sTrans_DBError = iex.Message.ToString();
                                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                    }
                                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(2)). Ex -- " + iex.Message.ToString(), 0, 1, 0, "");
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + sTransConnString, 0, 1, 0, "");
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + sBatchConnString, 0, 1, 0, "");
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Query : " + sql, 0, 1, 0, "");
                                                }
                                            }
                                            // Reached when the catch does not continue. It ends
                                            // the attempts for this row, with bInserted false
                                            // unless the insert had already succeeded.
                                            break;
                                        }
                                    }

                                    try
                                    {
                                        // The connection is closed after every row, even after a
                                        // failed insert, so the next row's Open starts again. A
                                        // failing Close is logged, and the loop goes on.
                                        objcn.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(con.Close)). Exx -- " + ex.Message.ToString(), 0, 1, 0, "");
                                    }
                                    try
                                    {
                                        // For a split row, the catalog ID is fetched into the
                                        // class field catID, reading SetNameID, Storename and
                                        // Extension from objDTtransfer at the same index i, not
                                        // from objdt. The lookup runs whenever the last attempt
                                        // parsed Split as true, whether or not the insert
                                        // succeeded. Any exception is discarded, and catID keeps
                                        // its earlier value.
                                        if (bSplit == true)
                                        {
                                            catID = GetCatalogID_Split(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"]), objDTtransfer.Rows[i]["Storename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());
                                            WriteLogFile("Catalog ID" + catID.ToString(), 3, 1, 0, "");
                                        }
                                    }
                                    catch (Exception) { }
                                    // The temp row is deleted by its ID once its insert has
                                    // succeeded. If the first attempt returns false, it is tried
                                    // once more and the second result is not checked.
                                    if (bInserted && !DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(objdt.Rows[i]["ID"].ToString())))
                                    {
                                        DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(objdt.Rows[i]["ID"].ToString()));
                                    }
                                }
                                // The temp table is disposed after the last row. A Dispose error
                                // with one of the three known texts is recorded, and any other is
                                // ignored without a log entry.
                                try { objdt.Dispose(); }
                                catch (Exception ex)
                                {
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                }
                                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                                {
                                    swTransDB.Stop();
                                    string ElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => swTransDB : " + ElapsedTime, 0, 0, 0, "");
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => End.", 0, 0, 0, "");
                                    WriteLogFile(" ", 0, 0, 0, "");
                                }
                                // true only says the row list was walked to its end. It tells the
                                // caller nothing about how many rows were inserted or are still
                                // left in the temp table.
                                return true;
                            }
                        }
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            string ElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => swTransDB : " + ElapsedTime, 0, 0, 0, "");
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => End.", 0, 0, 0, "");
                            WriteLogFile(" ", 0, 0, 0, "");
                        }
                        // Reached when the temp table is null or has no rows. Nothing has been
                        // opened or written.
                        return false;
                    }
                }
                catch (Exception iex)
                {
                    // Errors outside the per-row try land here: opening the connection, reading
                    // the temp rows, parsing a row's ID for the delete, or the delete itself. Only
                    // the database-state message is retried.
                    if (iex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        // A retry re-enters the outer loop, so the temp rows are fetched again and
                        // walked from the first row the fetch returns. icount is kept apart from
                        // j, and each allows MDB_RETRY_COUNT retries.
                        if (icount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            icount++;
                            continue;
                        }
                        if (iex.Message.ToString().ToLower().Contains("system resource exceeded") || iex.Message.ToString().ToLower().Contains("unspecified error") || iex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = iex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(1)).. Ex -- " + iex.Message.ToString(), 0, 1, 0, "");
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + sTransConnString, 0, 1, 0, "");
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + sBatchConnString, 0, 1, 0, "");
                        // Returns false even when some rows were already inserted and their temp
                        // records deleted before the failure.
                        return false;
                    }
                    else
                    {
                        // Any other error ends the call with false at once, with no retry.
                        if (iex.Message.ToString().ToLower().Contains("system resource exceeded") || iex.Message.ToString().ToLower().Contains("unspecified error") || iex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = iex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(2)).. Ex -- " + iex.Message.ToString(), 0, 1, 0, "");
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + sTransConnString, 0, 1, 0, "");
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + sBatchConnString, 0, 1, 0, "");
                        return false;
                    }
                }
            }
        }
        #endregion Insert and Delete operations of Catalog
    }
}
