/*
 * Copies one row of the shared transfer table into the Catalog table of an MDB database through a
 * parameterized OLE DB insert. For rows tied to a chunked BB catalog entry, it then reports chunk
 * progress through UpdateToBBCatalog. Two retry loops wrap the work: the outer one reopens the
 * connection when the database is held by another user, and the inner one rebuilds the command
 * when a record is locked. Results also flow through shared instance fields such as BBCatID,
 * BBExtension, TotalChunckTransferCount, catID and sTrans_DBError. HidePasswordInConnString masks
 * credentials in every connection string that is logged.
 */
using System;
using System.Data.OleDb;
using System.Threading;
using System.Text.RegularExpressions;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Inserts row "count" of objDTtransfer into the Catalog table. Returns false when the
        /// transfer table is null or empty, when the insert itself failed, or when the outer catch
        /// gives up. Otherwise it returns true once the row was inserted. count must be a valid
        /// row index in objDTtransfer.
        /// </summary>
        private bool InsertPrimaryCatalogforServerTransfer_MDB(string sTransConnString, Int32 count)
        {
            // Counts outer retries after the "placed in a state" error. It is declared outside the
            // outer loop, so it keeps its value across each continue and caps those retries at
            // MDB_RETRY_COUNT.
            int rCRetryCount = 0;

            // Declared outside the outer loop, so once a pass sets it to true it stays true for
            // any later outer retry within the same call.
            bool rCFlag = false;

            // True, DB and DB-Trans write the begin line and start swTransDB here. Only DB and
            // DB-Trans reach the Stop calls and the timing lines further down.
            if (strNpLog == "True" || strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }
            // True and Trans log the connection string, with any password value replaced by
            // asterisks before it is written.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_MDB().", 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> sTransConnString : " + HidePasswordInConnString(sTransConnString), 0, 1);
            }

            // The outer loop is left only through a return: after the insert attempt, when there
            // are no transfer rows, or when the outer catch gives up. Its only continue comes from
            // the outer retry.
            while (true)
            {
                // Reset on every outer pass. The outer catch therefore logs the query from the
                // current attempt, or an empty string when the failure came before the query was
                // built.
                string strInsertQuery = "";

                try
                {
                    // The using disposes the connection on every path out, including the returns
                    // inside it. A retried pass therefore always starts with a new connection
                    // object.
                    using (OleDbConnection con = new OleDbConnection(sTransConnString))
                    {                        
                        // A null or empty table takes the else branch and returns false. There is
                        // no check that count is below Rows.Count, so a bad index throws from the
                        // row indexer and goes to the outer catch, which returns false.
                        if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                        {
                            // Open sits inside the outer try but outside the inner one. An open
                            // failure therefore skips the inner lock retry and is handled only by
                            // the outer catch.
                            con.Open();
                            // These are the 17 fixed columns before the optional PatchName. Each
                            // has a placeholder at the same position in the VALUES list below.
                            strInsertQuery = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                            // OLE DB binds parameters by position, not by name. PatchName must
                            // therefore be added to the column list, the VALUES list and the
                            // parameters under the same condition and in the same place, or every
                            // later value shifts into the wrong column.
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                strInsertQuery += "[PatchName], ";
                            // FullPFolder always follows whether or not PatchName is present. With
                            // an empty PatchName the list reads "... [Patch], [FullPFolder], ...".
                            strInsertQuery += "[FullPFolder], ";
                            // Plugin follows the same positional rule as PatchName. Its column,
                            // placeholder and parameter must stay in step.
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            {
                                // rCFlag becomes true only when the row has a Plugin value. It is
                                // passed to every UpdateToBBCatalog call below.
                                rCFlag = true;  
                                strInsertQuery += "[Plugin], ";
                            }
                            // This tail of 22 columns is fixed. The statement names 40 columns
                            // when neither optional column is used, and 42 when both PatchName and
                            // Plugin are present.
                            strInsertQuery += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID])";
                            // The placeholder names only aid reading. With positional binding,
                            // what matters is that the nth placeholder meets the nth parameter
                            // added to cmd.Parameters.
                            strInsertQuery += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                            // This must repeat the column-list condition exactly, so the
                            // placeholder count matches the column count.
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                strInsertQuery += "@PatchName, ";
                            strInsertQuery += "@FullPFolder, ";
                            // Repeats the Plugin test from the column list. It does not touch
                            // rCFlag, which the first test has already set.
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                strInsertQuery += "@Plugin, ";
                            // This fixed tail of placeholders mirrors the tail of the column list
                            // one for one: 22 entries, ending with @OneDriveDownloadFileID.
                            strInsertQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID)";

                            // Logs the full statement text in True and Trans modes, which shows
                            // which optional columns were chosen for this row.
                            if (strNpLog == "True" || strNpLog == "Trans")
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + strInsertQuery, 0, 1);
                            // r counts lock retries for this row. It is declared outside the inner
                            // loop, so continue keeps its value. With MDB_RETRY_COUNT at 2, for
                            // example, r goes 0, 1, 2, and the third lock error is logged instead
                            // of retried.
                            int r = 0;
                            // Set to true right after ExecuteNonQuery returns, even when it
                            // reports zero rows. It is the value returned on the normal path.
                            bool bInserted = false;
                            // Inner retry loop. A lock error jumps back here through "continue",
                            // and the break at the end leaves after success or after any other
                            // failure. A new command is built on each pass, so parameters are
                            // never added twice.
                            while (true)
                            {
                                using (OleDbCommand cmd = new OleDbCommand(strInsertQuery, con))
                                {
                                    // Everything from building parameters to the chunk updates is
                                    // inside this try. An error from a Convert call,
                                    // SelectFromBBCatalog or UpdateToBBCatalog therefore also
                                    // lands in the inner catch. If the error comes after
                                    // ExecuteNonQuery has returned, bInserted is already true.
                                    try
                                    {
                                        // Every parameter must be added in the same order as the
                                        // columns. Empty numeric fields become 0. A non-numeric
                                        // value makes Convert throw, which lands in the inner
                                        // catch and is logged without a retry.
                                        cmd.Parameters.AddWithValue("@DateStamp", objDTtransfer.Rows[count]["DateStamp"].ToString());
                                        // Numeric columns follow one pattern. An empty string
                                        // sends the integer 0; otherwise the text is parsed with
                                        // Convert.ToInt32. So "12" sends 12, while "12.5" or "abc"
                                        // throws.
                                        if (objDTtransfer.Rows[count]["SetNameID"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@SetNameID", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"].ToString()));
                                        cmd.Parameters.AddWithValue("@Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                        // BBExtension is a shared field that UpdateToBBCatalog
                                        // receives later. It holds the raw Extension text of this
                                        // row, which isBMR does not change.
                                        BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();
                                        // In BMR mode, File is derived from the first two
                                        // characters of StoreName instead of the File column. A
                                        // prefix with no underscore, such as "AB", is sent
                                        // unchanged as "AB".
                                        if (isBMR)
                                        {
                                            // Only this local copy is trimmed. The full StoreName
                                            // still goes into its own column further down.
                                            string FileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            // StoreName must have at least two characters, or
                                            // Substring throws and the row is not inserted. For
                                            // example, "C_..." gives "C_", which becomes "C:.VHD"
                                            // here and "C:.vhd" for Filename below.
                                            FileName = FileName.Substring(0, 2);
                                            if (FileName.Contains("_"))
                                            {
                                                // Replace acts on every underscore in the two
                                                // characters. "C_" gives "C:.VHD", and "__" gives
                                                // ":.VHD:.VHD".
                                                FileName = FileName.Replace("_", ":.VHD");
                                            }
                                            // In BMR mode the derived name takes the place of the
                                            // File column value entirely.
                                            cmd.Parameters.AddWithValue("@File", FileName);
                                        }
                                        else
                                            cmd.Parameters.AddWithValue("@File", objDTtransfer.Rows[count]["File"].ToString());
                                        // Restore is always inserted as 0, whatever the transfer
                                        // row holds.
                                        cmd.Parameters.AddWithValue("@Restore", 0);
                                        if (objDTtransfer.Rows[count]["Status"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@Status", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(objDTtransfer.Rows[count]["Status"].ToString()));
                                        // Attributes is sent as text and is not parsed, so any
                                        // value passes through unchanged.
                                        cmd.Parameters.AddWithValue("@Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());
                                        if (isBMR)
                                        {
                                            // Recomputed from StoreName rather than reused from
                                            // File, because the suffix differs in case. A prefix
                                            // with no underscore passes through unchanged, the
                                            // same as for File.
                                            string Filename = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            Filename = Filename.Substring(0, 2);
                                            if (Filename.Contains("_"))
                                            {
                                                Filename = Filename.Replace("_", ":.vhd");
                                            }
                                            cmd.Parameters.AddWithValue("@Filename", Filename);
                                        }
                                        else
                                        {
                                            // For Exchange Server rows, ExchFileName takes
                                            // priority over Filename when it is present.
                                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) && objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                            {
                                                // An Exchange Server row with an empty ExchFileName
                                                // falls back to Filename, the same value a
                                                // non-Exchange row gets.
                                                if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                                {
                                                    cmd.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                                }
                                                else
                                                {
                                                    cmd.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                                }
                                            }
                                            else
                                                cmd.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                        // StoreMethod uses the empty-means-0 integer rule.
                                        // StoreName, right after it, is sent as plain text.
                                        if (objDTtransfer.Rows[count]["StoreMethod"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@StoreMethod", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objDTtransfer.Rows[count]["StoreMethod"].ToString()));
                                        cmd.Parameters.AddWithValue("@StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());
                                        // OrigSize and PrepSize are parsed with Convert.ToInt64,
                                        // so sizes above 2,147,483,647 still parse. The empty case
                                        // sends the Int32 value 0.
                                        if (objDTtransfer.Rows[count]["OrigSize"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@OrigSize", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objDTtransfer.Rows[count]["OrigSize"].ToString()));
                                        if (objDTtransfer.Rows[count]["PrepSize"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@PrepSize", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objDTtransfer.Rows[count]["PrepSize"].ToString()));
                                        if (objDTtransfer.Rows[count]["PrepResult"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@PrepResult", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objDTtransfer.Rows[count]["PrepResult"].ToString()));
                                        if (objDTtransfer.Rows[count]["TrfResult"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@TrfResult", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objDTtransfer.Rows[count]["TrfResult"].ToString()));
                                        if (objDTtransfer.Rows[count]["EncryptMethod"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@EncryptMethod", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objDTtransfer.Rows[count]["EncryptMethod"].ToString()));
                                        // SubFolder and the other text columns pass their ToString
                                        // output directly. A DBNull cell gives an empty string,
                                        // not null.
                                        cmd.Parameters.AddWithValue("@SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());
                                        if (objDTtransfer.Rows[count]["Patch"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@Patch", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@Patch", Convert.ToInt32(objDTtransfer.Rows[count]["Patch"].ToString()));
                                        // This must stay right after @Patch and before
                                        // @FullPFolder to match the column and placeholder order
                                        // built above.
                                        if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                            cmd.Parameters.AddWithValue("@PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());
                                        // FullPFolder is always added, between the optional
                                        // PatchName and Plugin parameters.
                                        cmd.Parameters.AddWithValue("@FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());
                                        // Plugin sits between FullPFolder and BackupLocation, its
                                        // position in both lists above.
                                        if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                            cmd.Parameters.AddWithValue("@Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                        cmd.Parameters.AddWithValue("@BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());
                                        cmd.Parameters.AddWithValue("@DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                        cmd.Parameters.AddWithValue("@DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());
                                        // ModifiedDate, like DateStamp, is sent as the text from
                                        // ToString. Its format is whatever the cell value produces
                                        // as a string.
                                        cmd.Parameters.AddWithValue("@ModifiedDate", objDTtransfer.Rows[count]["ModifiedDate"].ToString());
                                        if (objDTtransfer.Rows[count]["PatchResult"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@PatchResult", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objDTtransfer.Rows[count]["PatchResult"].ToString()));
                                        // LPathID goes into its column as a number. The same text
                                        // decides FileIndex further down.
                                        if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@LPathID", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()));
                                        // PartialPurge and ProcessStage are sent as text, with no
                                        // empty-value default.
                                        cmd.Parameters.AddWithValue("@PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());
                                        cmd.Parameters.AddWithValue("@ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());
                                        // Holds the parsed LPathID only for choosing FileIndex. It
                                        // never goes into a parameter itself.
                                        int iLPathID = 0;
                                        // FileIndex comes from the directory part of FileName. For
                                        // "C:\a.txt" the directory is "C:\", length 3, which is
                                        // stored as 2. For "C:\Data\x.txt" it is "C:\Data", length
                                        // 7. An empty FileName or one with no directory gives 0,
                                        // and the row is still inserted.
                                        string sFIndex = null;
                                        // FileInfo throws for an empty or malformed path, and the
                                        // empty catch then leaves sFIndex null. DirectoryName can
                                        // also return null on its own when the path has no parent
                                        // directory.
                                        try { sFIndex = new System.IO.FileInfo(objDTtransfer.Rows[count]["FileName"].ToString()).DirectoryName; }
                                        catch (Exception) { }
                                        // Convert.ToInt32 runs up to twice on the same text, once
                                        // for the comparison and once for the value. A negative
                                        // LPathID such as "-1" ends in the last branch as 0.
                                        try
                                        {
                                            // This block guards only the FileIndex choice. A bad
                                            // LPathID is logged and treated as 0, so FileIndex
                                            // falls back to the path length.
                                            if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                            {
                                                iLPathID = 0;
                                            }
                                            else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0)
                                            {
                                                iLPathID = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                            }
                                            else
                                            {
                                                iLPathID = 0;
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            // The parse error is logged with the LPathID tag and
                                            // swallowed, so the insert goes on.
                                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(LPathID)). Exc -- " + exc.Message.ToString(), 0, 1);
                                            iLPathID = 0;
                                        }

                                        // Any positive LPathID forces FileIndex to 0, whatever the
                                        // path.
                                        if (iLPathID > 0 || sFIndex == null)
                                        {
                                            cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                        }
                                        else
                                        {
                                            // A trimmed length of 3 is the drive-root shape, as in
                                            // "C:\". Any other length is stored as it is, so
                                            // "D:\Backup" gives 9.
                                            if (sFIndex.Trim().Length == 3)
                                            {
                                                cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                            }
                                            else
                                            {
                                                // The length is converted to a string and back to
                                                // Int32, which gives the same number. Because of the
                                                // trim, surrounding spaces are not counted.
                                                cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(sFIndex.Trim().Length.ToString()));
                                            }
                                        }                                        
                                        // FileVersion comes from the instance field strVersion,
                                        // not from the transfer row. Every row inserted through
                                        // this instance gets the same value until strVersion
                                        // changes.
                                        cmd.Parameters.AddWithValue("@FileVersion", strVersion);
                                        // An empty Split is sent as the string "0". Otherwise
                                        // Convert.ToBoolean needs "True" or "False", and any other
                                        // text throws into the inner catch.
                                        if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                            cmd.Parameters.AddWithValue("@Split", "0");
                                        else
                                        {
                                            // Convert.ToBoolean accepts "True" or "False" in any
                                            // case, with surrounding spaces. The parameter is then
                                            // a Boolean, while the empty case sends the string
                                            // "0".
                                            cmd.Parameters.AddWithValue("@Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));
                                        }
                                        if (objDTtransfer.Rows[count]["BitBackupModule"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@BitBackupModule", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(objDTtransfer.Rows[count]["BitBackupModule"].ToString()));
                                        if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@SplitCount", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));
                                        // CloudBackupLocation is text. The S3ID, ODID, GDID and
                                        // DBXID columns after it use the empty-means-0 integer
                                        // rule.
                                        cmd.Parameters.AddWithValue("@CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());
                                        if (objDTtransfer.Rows[count]["S3ID"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@S3ID", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@S3ID", Convert.ToInt32(objDTtransfer.Rows[count]["S3ID"].ToString()));
                                        if (objDTtransfer.Rows[count]["ODID"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@ODID", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@ODID", Convert.ToInt32(objDTtransfer.Rows[count]["ODID"].ToString()));
                                        if (objDTtransfer.Rows[count]["GDID"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@GDID", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@GDID", Convert.ToInt32(objDTtransfer.Rows[count]["GDID"].ToString()));
                                        if (objDTtransfer.Rows[count]["DBXID"].ToString() == "")
                                            cmd.Parameters.AddWithValue("@DBXID", 0);
                                        else
                                            cmd.Parameters.AddWithValue("@DBXID", Convert.ToInt32(objDTtransfer.Rows[count]["DBXID"].ToString()));     
                                        // These two file-id columns are plain text with no
                                        // explicit empty default.
                                        cmd.Parameters.AddWithValue("@OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());
                                        cmd.Parameters.AddWithValue("@GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());
                                        // An empty BBCatID is sent as the string "0", so the
                                        // column always gets a value.
                                        if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                            cmd.Parameters.AddWithValue("@BBCatID", "0");
                                        else
                                            cmd.Parameters.AddWithValue("@BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());
                                        // ToString of a DBNull cell already gives "", so both
                                        // branches send the cell's text. The column always
                                        // receives a string.
                                        if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                            cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                        else
                                            cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString());
                                        // The chunk state is cleared for each row, so values from
                                        // an earlier row never carry over when this row has no
                                        // BBCatID.
                                        BBCatID = 0;
                                        TotalChunckCount = 0;
                                        TotalChunckTransferCount = 0;
                                        BBOrigName = "";
                                        // A DBNull BBCatID counts as 0, so SelectFromBBCatalog
                                        // runs only for positive ids.
                                        BBCatID = string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);
                                        // Convert.ToInt64 on the line above takes the raw cell,
                                        // not its text. A BBCatID such as "abc" therefore throws
                                        // into the inner catch after all parameters were built,
                                        // and no insert runs.
                                        if (BBCatID > 0)
                                        {
                                            // Called before the insert, with the same connection
                                            // string. This method does not set BBCatIDStatus,
                                            // BBOrigName or TotalChunckCount anywhere else, and it
                                            // sets TotalChunckTransferCount only through the reset
                                            // above and the increment below.
                                            SelectFromBBCatalog(BBCatID, sTransConnString);
                                        }

                                        int Trans;
                                        // The lock serializes ExecuteNonQuery across threads that
                                        // share this instance. The timeout is set just before the
                                        // call.
                                        lock (this)
                                        {
                                            // CommandTimeout is in seconds, as OleDbCommand
                                            // defines it. It is set inside the lock, so the value
                                            // in effect is the one current when the command runs.
                                            cmd.CommandTimeout = intCommandTimeOut;
                                            // Trans receives the number of rows affected. For this
                                            // single-row INSERT that is 1 when a row was written.
                                            Trans = cmd.ExecuteNonQuery();
                                        }
                                        bInserted = true;

                                        // Chunk progress is counted only when the insert affected
                                        // at least one row.
                                        if (Trans != 0)
                                        {
                                            // A row without a positive BBCatID counts as inserted
                                            // but triggers no BB catalog update.
                                            if (BBCatID > 0)
                                            {
                                                // This counts the chunk just inserted on top of
                                                // whatever SelectFromBBCatalog left in
                                                // TotalChunckTransferCount.
                                                TotalChunckTransferCount += 1;

                                                // Status 1 is the only case that checks for
                                                // completion. Any other status sends a plain
                                                // progress update with both flags false, even when
                                                // the counts match.
                                                if (BBCatIDStatus == 1)
                                                {
                                                    // When the last chunk arrives, UpdateToBBCatalog is
                                                    // called twice: first with (false, true), then with
                                                    // (true, false). Keep this order.
                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        // For example, with TotalChunckCount 5 and 4 chunks
                                                        // already counted, this insert makes the transfer
                                                        // count 5, so both calls run with the same counts.
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnString, rCFlag);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnString, rCFlag);

                                                    }
                                                    else
                                                    {
                                                        // Status 1 with chunks still missing, such as 3 of
                                                        // 5, sends one progress update with both flags
                                                        // false.
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, rCFlag);
                                                    }
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnString, rCFlag);
                                                }
                                            }
                                        }

                                        // Disposing here inside the using is harmless. The using
                                        // disposes again on exit, and Dispose can be called more
                                        // than once.
                                        cmd.Dispose();
                                    }
                                    catch (Exception exc)
                                    {
                                        // Only the "currently locked" message is retried here. The
                                        // limit is MDB_RETRY_COUNT retries with MDB_DELAY between
                                        // them, so MDB_RETRY_COUNT + 1 attempts in all. Any other
                                        // error is logged once, and the loop exits through the
                                        // break. Either way no row was inserted, so the method
                                        // answers false.
                                        if (exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            // r is compared before it is incremented, so the
                                            // retries stop once r reaches MDB_RETRY_COUNT.
                                            if (r < MDB_RETRY_COUNT)
                                            {
                                                // Blocks the calling thread for MDB_DELAY before the
                                                // next attempt. The lock on this is not held during
                                                // the wait, because the sleep is outside the lock
                                                // block.
                                                Thread.Sleep(MDB_DELAY);
                                                r++;
                                                // continue skips the break below. Leaving the using
                                                // block disposes the failed command first, and the
                                                // next pass builds a new one with fresh parameters.
                                                continue;
                                            }
                                            else
                                            {
                                                // The error text goes into the session info only for
                                                // these three messages. Other messages are only
                                                // written to the log.
                                                if ((exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error")) || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    // sTrans_DBError is a shared field that keeps the
                                                    // last such message. WriteBackupErrorinSessioninfo
                                                    // receives the same text.
                                                    sTrans_DBError = exc.Message.ToString();
                                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                }

                                                // The failure is logged with the masked connection
                                                // string and the full query text, so the
                                                // optional-column layout of this row is visible.
                                                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB()). Ex -- " + exc.Message.ToString(), 0, 1);
                                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + HidePasswordInConnString(sTransConnString), 0, 1);
                                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + strInsertQuery, 0, 1);
                                            }
                                        }
                                        else
                                        {
                                            // Non-lock errors are never retried. This includes
                                            // Convert format errors and errors from the BB catalog
                                            // calls. They get the same session-info filter and
                                            // logging as an exhausted lock retry.
                                            if ((exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error")) || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sTrans_DBError = exc.Message.ToString();
                                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }

                                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB()). Ex -- " + exc.Message.ToString(), 0, 1);
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + HidePasswordInConnString(sTransConnString), 0, 1);
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + strInsertQuery, 0, 1);

                                        }
                                    }
                                    // Reached after a successful pass or after a logged failure,
                                    // so the inner loop ends. Only the lock retry above avoids it.
                                    break;
                                }
                            }

                            // The connection is closed here so the split lookup below runs after
                            // it is released. The surrounding using still disposes it again.
                            try
                            {
                                con.Close();
                                con.Dispose();
                            }
                            catch (Exception exc)
                            {

                                // Errors while closing are logged with a con.Close tag. They do
                                // not change bInserted, so the method still returns the insert
                                // result.
                                if ((exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error")) || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = exc.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(con.Close)). Ex -- " + exc.Message.ToString(), 0, 1);
                            }
                            try
                            {
                                // The catalog id is looked up only for split backups. Any failure
                                // is ignored and leaves catID unchanged.
                                if (bSplit)
                                {
                                    // This runs whether or not the insert succeeded. The column is
                                    // named "Storename" here and "StoreName" elsewhere. DataRow
                                    // lookup by name falls back to a case-insensitive match, so
                                    // both reach the same column when only one such column exists.
                                    catID = GetCatalogID_Split(Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"]), objDTtransfer.Rows[count]["Storename"].ToString(), objDTtransfer.Rows[count]["Extension"].ToString());
                                    // There is no space between the label and the id, so id 57 is
                                    // written as "Catalog ID57".
                                    WriteLogFile("Catalog ID" + catID.ToString(),3, 1);
                                }
                            }
                            catch (Exception)
                            {
                                //Do Nothing
                            }
                            // The timing and end lines are written only for the DB and DB-Trans
                            // log modes.
                            if (strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                // FormattedTimeFromMilliSecond is given the Elapsed TimeSpan of
                                // swTransDB. The end marker and a blank separator line follow.
                                swTransDB.Stop();
                                string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => swTransDB : " + ts, 0, 0);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => End.", 0, 0);
                                // The blank line separates this call's log block from the next
                                // one.
                                WriteLogFile(" ", 0, 0);
                            }

                            // Returns the inner-loop result: true once ExecuteNonQuery has
                            // returned, and false when the last attempt threw before it did.
                            return bInserted;
                        }
                        else
                        {
                            // If there are no transfer rows, the method returns false without
                            // opening the connection.
                            if (strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                // The same timing and end lines as the insert path, so both ways
                                // out close the log block in the same way.
                                swTransDB.Stop();
                                string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => swTransDB : " + ts, 0, 0);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() => End.", 0, 0);
                                WriteLogFile(" ", 0, 0);
                            }
                            return false;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // This outer retry covers failures while opening, such as the database being
                    // held in a state by another user. It uses its own counter, rCRetryCount, and
                    // starts again with a fresh connection and an empty query string.
                    if (exc.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        // rCRetryCount is separate from r, and each outer pass starts r again at
                        // 0. A row can therefore go through a full set of lock retries inside each
                        // of up to MDB_RETRY_COUNT + 1 outer attempts.
                        if (rCRetryCount < MDB_RETRY_COUNT)
                        {
                            // The failed connection was already disposed by the using when the
                            // exception left it, so the wait happens with no connection held.
                            Thread.Sleep(MDB_DELAY);
                            rCRetryCount++;
                            // continue restarts the outer loop with a new connection and an empty
                            // query. The row is rebuilt from scratch, including the PatchName and
                            // Plugin checks.
                            continue;
                        }
                        else
                        {
                            // At this point the message is the "placed in a state" one. The
                            // session info is written only if the same text also contains one of
                            // these three phrases.
                            if ((exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error")) || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = exc.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            // Tag (1) marks exhausted open retries, and tag (2) below marks any
                            // other outer error. Both paths return false.
                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(1)).. Ex -- " + exc.Message.ToString(), 0, 1);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + HidePasswordInConnString(sTransConnString), 0, 1);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + strInsertQuery, 0, 1);
                            return false;
                        }
                    }
                    else
                    {
                        // Any other outer error is not retried and returns false after logging.
                        // Examples are a failed Open, a bad count index or a missing column name.
                        if ((exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error")) || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = exc.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_MDB(2)).. Ex -- " + exc.Message.ToString(), 0, 1);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Trans. ConnString : " + HidePasswordInConnString(sTransConnString), 0, 1);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_MDB() --> Query : " + strInsertQuery, 0, 1);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Masks the password value before a connection string is logged. For example, "Data
        /// Source=x;Pwd=abc;User=y" becomes "Data Source=x;Pwd=*****;User=y". Both "password" and
        /// "pwd" match in any case, with optional spaces before "=".
        /// </summary>
        private static string HidePasswordInConnString(string connString)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(connString))
                return connString;
            // Group 1 keeps the key and its "=", and everything after it up to the next semicolon
            // or the end is replaced. "Database Password = abc" becomes "Database Password
            // =*****". No word boundary is needed, so any key ending in pwd or password is masked
            // too.
            return Regex.Replace(connString, @"((?:password|pwd)\s*=)[^;]*", "$1*****", RegexOptions.IgnoreCase);
        }
    }
}
