/*
 * Copies a batch's pending catalog rows from a temporary store into the [Catalog] table of an
 * Access database over OleDb, and removes each row from the temporary store once it has been
 * copied. GetCatalogTempRecordsforBatch supplies the rows for a set. For each row the method
 * builds an INSERT whose column list depends on whether PatchName and Plugin are filled, and binds
 * every value from the row, with empty text mapped to defaults. It then executes the INSERT and,
 * for rows tied to a BBCatID, updates chunk progress through SelectFromBBCatalog and
 * UpdateToBBCatalog. A lock error on one insert retries that row with MDB_DELAY pauses up to
 * MDB_RETRY_COUNT times, while a database-state error outside the per-row handler restarts the
 * whole pass under its own counter. Shared class fields carry the logging mode, the stopwatch, the
 * error text for the session and the chunk counters between this method and its helpers.
 */
using System;
using System.Data;
using System.IO;
using System.Data.OleDb;
using System.Threading;
using System.Text.RegularExpressions;

namespace VelreVel
{
    #region Data members
    public partial class TransferLibrary
    {
        #region Method InsertPrimaryCatalogforTransBatch_MDB
        #region MDB Edition
        /// <summary>
        /// Returns true once every temporary row has been attempted, and false when there are no
        /// rows to copy or when an exception escapes the per-row handling, including after the
        /// outer retries run out. sBatchConnString and setID select the source rows.
        /// sTransConnString is the insert target and is also passed to the chunk-catalog helpers.
        /// True is returned even if some individual rows failed; those rows stay in the temporary
        /// store because the delete below runs only after a successful insert.
        /// </summary>
        private bool InsertPrimaryCatalogforTransBatch_MDB(string sBatchConnString, int setID, string sTransConnString)
        {
            // Set when any row has a non-empty Plugin and never cleared afterwards. Every later
            // row in the same call therefore passes true to UpdateToBBCatalog, even if that row's
            // own Plugin is empty.
            var IsPluginApplicationSpecific = false;

            // In the "DB" and "DB-Trans" modes the method is timed with the shared swTransDB
            // stopwatch. The stopwatch is stopped and reported only on the two normal return paths
            // near the end.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }

            // In the "True" and "Trans" modes the entry and both connection strings are logged.
            // The connection strings go through MaskConnStringPassword first.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_MDB().", 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> sTransConnString : " + MaskConnStringPassword(sTransConnString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> sBatchConnString : " + MaskConnStringPassword(sBatchConnString), 0, 1);
            }

            // Counts restarts of the whole pass after a database-state error. It is declared
            // outside the outer loop, so its value survives each continue and the number of
            // restarts is bounded.
            int retryCnt = 0;
            // Counts lock retries of single inserts and is never reset between rows, so the
            // MDB_RETRY_COUNT budget is shared by every row of one call. If the first row used
            // three retries, the second row starts with three already spent.
            int dbLockretryCnt = 0;

            // This loop repeats only through the continue in the database-state branch of the
            // outer catch; every other path leaves it with a return.
            while (true)
            {
                try
                {
                    // Each restart creates a new connection and fetches the temporary rows again,
                    // so processing begins again at the first row the fetch returns.
                    using (OleDbConnection con = new OleDbConnection(sTransConnString))
                    {
                        DataTable dt = new DataTable();

                        // The rows for setID come from the batch database. A null or empty result
                        // skips the loop and leads to the false return at the end of this block.
                        dt = GetCatalogTempRecordsforBatch(sBatchConnString, setID);

                        string sql = "";

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // The connection is opened and closed once for each row. An
                                // exception from Open is not caught by the per-row handler; it
                                // goes to the outer catch, which may restart the whole pass.
                                con.Open();

                                // The fixed leading columns; the optional PatchName and Plugin
                                // columns are spliced in at fixed positions after [Patch] and
                                // after [FullPFolder].
                                sql = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";

                                // PatchName is added to the column list here and to the value list
                                // below under the same test, so both lists always have the same
                                // length. For example, a row with an empty PatchName and Plugin
                                // "X" gets ..., [Patch], [FullPFolder], [Plugin], ... and the
                                // matching @Patch, @FullPFolder, @Plugin, ...
                                if (string.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString())) { }
                                else
                                {
                                    sql = sql + "[PatchName], ";
                                }

                                sql = sql + "[FullPFolder], ";

                                // The Plugin column is added only for rows that name a plugin. Any
                                // such row also sets the flag that is passed to UpdateToBBCatalog.
                                if(string.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString())) { }
                                else
                                {
                                    IsPluginApplicationSpecific = true;
                                    sql = sql + "[Plugin], ";
                                }
                                sql = sql + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID], [HyperVCatID])";

                                // OleDb binds parameters by position, not by name. The placeholder
                                // order here must therefore match the order of the AddWithValue
                                // calls below, including the two optional ones, or values land in
                                // the wrong columns.
                                sql += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";

                                if (string.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString())) { }
                                else
                                {
                                    sql = sql + "@PatchName, ";
                                }

                                sql = sql + "@FullPFolder, ";

                                if(string.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString())) { }
                                else
                                {
                                    sql = sql + "@Plugin, ";
                                }
                                sql = sql + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID)";

                                // The full statement text is logged for each row, so the log shows
                                // which optional columns that row used.
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + sql, 0, 1);
                                }

                                bool rowInserted = false;

                                // The inner loop exists only to retry the same row after a lock
                                // error. A fresh command and parameter list are built on each
                                // pass, so parameters are never added twice.
                                while (true)
                                {
                                    using (OleDbCommand command = new OleDbCommand(sql, con))
                                    {
                                        try
                                        {
                                            // DateStamp is sent as the text the temporary table
                                            // renders, not as a typed date.
                                            command.Parameters.AddWithValue("@DateStamp", dt.Rows[i]["DateStamp"].ToString());

                                            // The numeric columns follow one pattern. A DBNull or
                                            // empty value renders as "" and is sent as 0; anything
                                            // else is parsed with Convert.ToInt32. "12" becomes
                                            // 12, but "abc" throws FormatException, which the
                                            // catch below treats as a non-lock error, so that row
                                            // is abandoned.
                                            if (dt.Rows[i]["SetNameID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@SetNameID", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(dt.Rows[i]["SetNameID"].ToString()));
                                            }

                                            command.Parameters.AddWithValue("@Extension", dt.Rows[i]["Extension"].ToString());
                                            // BBExtension is a shared field; it becomes the
                                            // extension argument of UpdateToBBCatalog for this
                                            // row.
                                            BBExtension = dt.Rows[i]["Extension"].ToString();
                                            
                                            // In BMR mode, @File comes from the first two
                                            // characters of StoreName instead of the File column.
                                            // For example, StoreName "C_xyz" gives "C_", and the
                                            // underscore becomes ":.VHD", producing "C:.VHD". A
                                            // StoreName shorter than two characters makes
                                            // Substring throw, and the row falls to the non-lock
                                            // catch.
                                            if (isBMR)
                                            {
                                                var delVHDFTrans = dt.Rows[i]["StoreName"].ToString();
                                                delVHDFTrans = delVHDFTrans.Substring(0, 2);

                                                if (delVHDFTrans.Contains("_"))
                                                {
                                                    delVHDFTrans = delVHDFTrans.Replace("_", ":.VHD");
                                                }

                                                command.Parameters.AddWithValue("@File", delVHDFTrans);
                                            }
                                            else
                                                command.Parameters.AddWithValue("@File", dt.Rows[i]["File"].ToString());

                                            // Restore is inserted as 0 whatever the temporary row
                                            // holds.
                                            command.Parameters.AddWithValue("@Restore", 0);

                                            if (dt.Rows[i]["Status"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@Status", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@Status", Convert.ToInt32(dt.Rows[i]["Status"].ToString()));
                                            }

                                            command.Parameters.AddWithValue("@Attributes", dt.Rows[i]["Attributes"].ToString());

                                            // The BMR @Filename is built the same way as @File but
                                            // with a lower-case suffix, so "C_" becomes "C:.vhd".
                                            if (isBMR)
                                            {
                                                var delVHDFTrans1 = dt.Rows[i]["StoreName"].ToString();
                                                delVHDFTrans1 = delVHDFTrans1.Substring(0, 2);
                                                if (delVHDFTrans1.Contains("_"))
                                                {
                                                    delVHDFTrans1 = delVHDFTrans1.Replace("_", ":.vhd");
                                                }
                                                command.Parameters.AddWithValue("@Filename", delVHDFTrans1);
                                            }
                                            else
                                            {
                                                // Rows whose Plugin is exactly "Exchange Server"
                                                // (case-sensitive) use ExchFileName when it is
                                                // non-empty. Other plugins, and empty ExchFileName
                                                // values, fall back to Filename.
                                                if (!string.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString()) && dt.Rows[i]["Plugin"].ToString() == "Exchange Server")
                                                {
                                                    if (!string.IsNullOrEmpty(dt.Rows[i]["ExchFileName"].ToString()))
                                                    {
                                                        command.Parameters.AddWithValue("@Filename", dt.Rows[i]["ExchFileName"].ToString());
                                                    }
                                                    else
                                                    {
                                                        command.Parameters.AddWithValue("@Filename", dt.Rows[i]["Filename"].ToString());
                                                    }
                                                }
                                                else
                                                    command.Parameters.AddWithValue("@Filename", dt.Rows[i]["Filename"].ToString());
                                            }
                                            if (dt.Rows[i]["StoreMethod"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@StoreMethod", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(dt.Rows[i]["StoreMethod"].ToString()));
                                            }
                                            command.Parameters.AddWithValue("@StoreName", dt.Rows[i]["StoreName"].ToString());

                                            if (dt.Rows[i]["LongPathID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@LongPathID", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@LongPathID", Convert.ToInt32(dt.Rows[i]["LongPathID"].ToString()));
                                            }

                                            // OrigSize and PrepSize are parsed with
                                            // Convert.ToInt64, so values beyond Int32.MaxValue are
                                            // accepted. An empty value still sends the integer 0.
                                            if (dt.Rows[i]["OrigSize"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@OrigSize", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(dt.Rows[i]["OrigSize"].ToString())); 
                                            }

                                            if (dt.Rows[i]["PrepSize"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@PrepSize", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(dt.Rows[i]["PrepSize"].ToString())); 
                                            }

                                            if (dt.Rows[i]["PrepResult"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@PrepResult", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(dt.Rows[i]["PrepResult"].ToString()));
                                            }

                                            if (dt.Rows[i]["TrfResult"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@TrfResult", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(dt.Rows[i]["TrfResult"].ToString()));
                                            }

                                            if (dt.Rows[i]["EncryptMethod"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@EncryptMethod", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(dt.Rows[i]["EncryptMethod"].ToString()));
                                            }

                                            command.Parameters.AddWithValue("@SubFolder", dt.Rows[i]["SubFolder"].ToString());

                                            if (dt.Rows[i]["Patch"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@Patch", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@Patch", Convert.ToInt32(dt.Rows[i]["Patch"].ToString()));
                                            }

                                            // Bound only when its placeholder was added to the
                                            // statement, which keeps the positional order aligned.
                                            if (string.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString())) { }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@PatchName", dt.Rows[i]["PatchName"].ToString());
                                            }

                                            command.Parameters.AddWithValue("@FullPFolder", dt.Rows[i]["FullPFolder"].ToString());

                                            // Bound under the same condition that added [Plugin]
                                            // and @Plugin, for the same positional reason.
                                            if (string.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString())) { }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@Plugin", dt.Rows[i]["Plugin"].ToString());
                                            }

                                            command.Parameters.AddWithValue("@BackupLocation", dt.Rows[i]["BackupLocation"].ToString());
                                            command.Parameters.AddWithValue("@DependentFolder", dt.Rows[i]["DependentFolder"].ToString());
                                            command.Parameters.AddWithValue("@DependentSN", dt.Rows[i]["DependentSN"].ToString());
                                            command.Parameters.AddWithValue("@ModifiedDate", dt.Rows[i]["ModifiedDate"].ToString());

                                            if (dt.Rows[i]["PatchResult"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@PatchResult", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(dt.Rows[i]["PatchResult"].ToString()));
                                            }

                                            if (dt.Rows[i]["LPathID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@LPathID", 0);
                                            }
                                            else
                                            {
                                               command.Parameters.AddWithValue("@LPathID", Convert.ToInt32(dt.Rows[i]["LPathID"].ToString()));
                                            }

                                            command.Parameters.AddWithValue("@PartialPurge", dt.Rows[i]["PartialPurge"].ToString());
                                            command.Parameters.AddWithValue("@ProcessStage", dt.Rows[i]["ProcessStage"].ToString());

                                            int indexFinal = 0;
                                            // FileIndex is the trimmed length of the directory
                                            // part of FileName, with a drive root counted as 2.
                                            // "C:\Data\a.txt" has DirectoryName "C:\Data", giving
                                            // 7. "C:\a.txt" has "C:\", which is three characters
                                            // long, so it gives 2.
                                            FileInfo fi = new FileInfo(dt.Rows[i]["FileName"].ToString());
                                            string src = fi.DirectoryName;
                                            if (indexFinal > 0)
                                            {
                                                command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                            }
                                            else
                                            {
                                                if (src.Trim().Length == 3)
                                                {
                                                    command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                                }
                                                else
                                                {
                                                    command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(src.Trim().Length.ToString()));
                                                }
                                            }
                                            // FileVersion comes from the shared strVersion field,
                                            // so every row inserted in this call gets the same
                                            // value.
                                            command.Parameters.AddWithValue("@FileVersion", strVersion);

                                            // An empty Split sends the string "0". Otherwise
                                            // Convert.ToBoolean accepts only "True" or "False"
                                            // (any case, surrounding whitespace ignored); a value
                                            // such as "1" throws and the row is abandoned by the
                                            // catch.
                                            if (string.IsNullOrEmpty(dt.Rows[i]["Split"].ToString()))
                                                command.Parameters.AddWithValue("@Split", "0");
                                            else
                                            {
                                                command.Parameters.AddWithValue("@Split", Convert.ToBoolean(dt.Rows[i]["Split"].ToString()));
                                            }

                                            if (dt.Rows[i]["BitBackupModule"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@BitBackupModule", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(dt.Rows[i]["BitBackupModule"].ToString())); 
                                            }
                                            
                                            // SplitCount follows the same rule as the other
                                            // integer columns: empty gives 0, any other value is
                                            // parsed as Int32.
                                            if (dt.Rows[i]["SplitCount"].ToString() == "")
                                                command.Parameters.AddWithValue("@SplitCount", 0);
                                            else
                                                command.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(dt.Rows[i]["SplitCount"].ToString()));
                                            command.Parameters.AddWithValue("@CloudBackupLocation", dt.Rows[i]["CloudBackupLocation"].ToString());

                                            if (dt.Rows[i]["S3ID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@S3ID", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@S3ID", Convert.ToInt32(dt.Rows[i]["S3ID"].ToString()));
                                            }

                                            if (dt.Rows[i]["ODID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@ODID", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@ODID", Convert.ToInt32(dt.Rows[i]["ODID"].ToString())); 
                                            }

                                            if (dt.Rows[i]["GDID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@GDID", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@GDID", Convert.ToInt32(dt.Rows[i]["GDID"].ToString()));
                                            }

                                            if (dt.Rows[i]["DBXID"].ToString() == "")
                                            {
                                                command.Parameters.AddWithValue("@DBXID", 0);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@DBXID", Convert.ToInt32(dt.Rows[i]["DBXID"].ToString()));
                                            }

                                            // The cloud file IDs are passed as text; a DBNull
                                            // value renders as an empty string.
                                            command.Parameters.AddWithValue("@OneDriveFileID", dt.Rows[i]["OneDriveFileID"].ToString());
                                            command.Parameters.AddWithValue("@GoogleDriveFileID", dt.Rows[i]["GoogleDriveFileID"].ToString());

                                            // BBCatID and HyperVCatID default to the string "0"
                                            // rather than an integer 0, and a non-empty value is
                                            // sent as the row's text unchanged.
                                            if (string.IsNullOrEmpty(dt.Rows[i]["BBCatID"].ToString()))
                                            {
                                                command.Parameters.AddWithValue("@BBCatID", "0");
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@BBCatID", dt.Rows[i]["BBCatID"].ToString());
                                            }

                                            // An empty OneDriveDownloadFileID is sent as an empty
                                            // string, not as DBNull.
                                            if (string.IsNullOrEmpty(dt.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                            {
                                                command.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@OneDriveDownloadFileID", dt.Rows[i]["OneDriveDownloadFileID"].ToString());
                                            }

                                            if (string.IsNullOrEmpty(dt.Rows[i]["HyperVCatID"].ToString()))
                                            {
                                                command.Parameters.AddWithValue("@HyperVCatID", "0");
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@HyperVCatID", dt.Rows[i]["HyperVCatID"].ToString());
                                            }

                                            // Resets the shared chunk-tracking fields, so values
                                            // left by the previous row cannot carry into this one.
                                            BBCatID = 0;
                                            TotalChunckCount = 0;
                                            TotalChunckTransferCount = 0;
                                            BBOrigName = "";
                                            // A DBNull or empty BBCatID is treated as 0, which skips
                                            // all chunk tracking for this row.
                                            BBCatID = string.IsNullOrEmpty(dt.Rows[i]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(dt.Rows[i]["BBCatID"]);
                                            // SelectFromBBCatalog runs before the insert and uses
                                            // the same target connection string. The counters
                                            // compared after the insert are the shared fields
                                            // reset just above.
                                            if (BBCatID > 0)
                                            {
                                                SelectFromBBCatalog(BBCatID, sTransConnString);
                                            }

                                            int insertedRows = 0;

                                            // The timeout comes from the shared intCommandTimeOut
                                            // field and applies to this insert only.
                                            command.CommandTimeout = intCommandTimeOut;

                                            // ExecuteNonQuery returns the number of affected rows.
                                            // Any non-zero result counts as inserted, and that is
                                            // the only condition that later allows the temporary
                                            // row to be deleted.
                                            insertedRows = command.ExecuteNonQuery();
                                            rowInserted = insertedRows != 0;
                                            if (insertedRows != 0)
                                            {
                                                // After a successful insert the transfer count goes
                                                // up by one. If BBCatIDStatus is 1 and the two
                                                // counts are then equal, UpdateToBBCatalog runs
                                                // twice, first with flags (false, true) and then
                                                // with (true, false); otherwise it runs once with
                                                // (false, false). With counters of 3 and 2 when the
                                                // insert succeeds, the counts become 3 and 3 and
                                                // both calls run; with 3 and 1 they become 3 and 2
                                                // and one call runs.
                                                if (BBCatID > 0)
                                                {
                                                    TotalChunckTransferCount++;
                                                    if (BBCatIDStatus == 1)
                                                    {
                                                        if (TotalChunckCount == TotalChunckTransferCount)
                                                        {
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnString, IsPluginApplicationSpecific);
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnString, IsPluginApplicationSpecific);
                                                        }
                                                        else
                                                        {
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, IsPluginApplicationSpecific);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, IsPluginApplicationSpecific);
                                                    }
                                                }
                                            }
                                            // The using block also disposes the command. Errors
                                            // from this explicit dispose are logged, and recorded
                                            // for the tracked messages, but they do not change
                                            // rowInserted.
                                            try
                                            {
                                                command.Dispose();
                                            }
                                            catch (Exception exx)
                                            {
                                                // The same three message fragments are checked
                                                // throughout the method. Only errors matching one of
                                                // them are stored in sTrans_DBError and written to
                                                // session info; all other errors are only logged.
                                                if (exx.Message.ToString().ToLower().Contains("system resource exceeded") || exx.Message.ToString().ToLower().Contains("unspecified error") || exx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    sTrans_DBError = exx.Message.ToString();
                                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                }
                                                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(command.Dispose)). Exx -- " + exx.Message.ToString(), 0, 1);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // On a lock error the method sleeps for MDB_DELAY and
                                            // continues the inner loop. The using block disposes
                                            // the failed command, and the same row is rebuilt and
                                            // retried.
                                            if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                if (dbLockretryCnt < MDB_RETRY_COUNT)
                                                {
                                                    Thread.Sleep(MDB_DELAY);
                                                    dbLockretryCnt += 1;
                                                    continue;
                                                }
                                                else
                                                {
                                                    // Retries are exhausted here. This branch is reached
                                                    // only for the lock message, so the error is always
                                                    // recorded in session info. The query and the masked
                                                    // connection strings are logged, and control reaches
                                                    // the break with rowInserted still false, so the
                                                    // temporary row is kept.
                                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                    {
                                                        sTrans_DBError = ex.Message.ToString();
                                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                    }
                                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(1)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + MaskConnStringPassword(sTransConnString), 0, 1);
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + MaskConnStringPassword(sBatchConnString), 0, 1);
                                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Query : " + sql, 0, 1);
                                                }
                                            }
                                            else
                                            {
                                                // Any other per-row error, such as a parse failure,
                                                // a short StoreName or a provider error, is logged
                                                // and the row is abandoned without retry. The for
                                                // loop then moves on to the next row.
                                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    sTrans_DBError = ex.Message.ToString();
                                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                }
                                                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(2)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + MaskConnStringPassword(sTransConnString), 0, 1);
                                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + MaskConnStringPassword(sBatchConnString), 0, 1);
                                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Query : " + sql, 0, 1);
                                            }
                                        }
                                        break; //this "break" breaks the while-loop at start of "for" statement.
                                    }

                                }

                                // Close must run before the next row's Open, because Open on an
                                // already open OleDbConnection throws InvalidOperationException
                                // and would send control to the outer catch.
                                try
                                {
                                    con.Close();
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(con.Close)). Exx -- " + ex.Message.ToString(), 0, 1);
                                }

                                try
                                {
                                    // When bSplit is set, a catalog ID is looked up through
                                    // GetCatalogID_Split using row i of the shared objDTtransfer
                                    // table, not dt, and the result is stored in the shared catID
                                    // field. Any exception in this step is swallowed.
                                    if (bSplit)
                                    {
                                        catID = GetCatalogID_Split(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"]), objDTtransfer.Rows[i]["Storename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());
                                        WriteLogFile("Catalog ID" + catID, 3, 1);
                                    }
                                }
                                catch (Exception) { }


                                #region "Delete from catalogTemp table, done for each iteration"
                                // The delete runs only after a successful insert, and is attempted
                                // a second time if the first attempt reports failure. Its result is
                                // not checked after that.
                                if (rowInserted && !DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dt.Rows[i]["ID"].ToString())))
                                {
                                    DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dt.Rows[i]["ID"].ToString()));
                                }
                                #endregion

                            }

                            #region dispose dt
                            // Disposal errors are recorded in session info only for the tracked
                            // messages and are not written to the log.
                            try
                            {
                                dt.Dispose();
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                            #endregion

                            // The success path stops the stopwatch and writes the elapsed time and
                            // an end marker.
                            if (strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                swTransDB.Stop();
                                string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => swTransDB : " + sElapsedTime, 0, 0);
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => End.", 0, 0);
                                WriteLogFile(" ", 0, 0);
                            }

                            // Returned once every row has been attempted, regardless of how the
                            // individual inserts and deletes turned out.
                            return true;

                        }

                        // Reached only when the fetch returned no rows or null. Timing is reported
                        // the same way as on the success path.
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => swTransDB : " + sElapsedTime, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }

                        return false;
                    }

                }
                catch (Exception ex)
                {
                    // A database-state error raised outside the per-row handler, for example by
                    // the fetch or by Open, sleeps for MDB_DELAY and restarts the whole pass. A
                    // new connection and a fresh fetch are used, up to MDB_RETRY_COUNT times.
                    if(ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if(retryCnt < MDB_RETRY_COUNT)
                        {
                            Thread.Sleep(MDB_DELAY);
                            retryCnt += 1;
                            continue;
                        }
                        else
                        {
                            // After the restarts are used up, session info is updated only if the
                            // message also contains one of the three tracked fragments. The error
                            // is always logged, and false is returned.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(1)).. Ex -- " + ex.Message.ToString(), 0, 1);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + MaskConnStringPassword(sTransConnString), 0, 1);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + MaskConnStringPassword(sBatchConnString), 0, 1);
                            return false;
                        }

                        
                    }
                    else
                    {
                        // Any other escaping exception ends the call with false and no restart.
                        // Rows already copied and removed from the temporary store earlier in the
                        // pass stay copied.
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_MDB(2)).. Ex -- " + ex.Message.ToString(), 0, 1);
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Trans ConnString : " + MaskConnStringPassword(sTransConnString), 0, 1);
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> Batch ConnString : " + MaskConnStringPassword(sBatchConnString), 0, 1);
                        return false;
                    }
                    
                }
            }
        }
        #endregion
        #endregion

    }
    #endregion
}
