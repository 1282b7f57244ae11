/*
 * Copies the staged catalog rows for one set from a batch database into the Catalog table over a
 * SQL Server connection string, then deletes each staged row that was inserted. IsSQLTempDatabase
 * picks which of two readers supplies the rows. IsSPInsert decides whether each row goes through
 * the Catalog_Insert_SP procedure or through an INSERT built for that row. After each insert, rows
 * linked to a BBCatID report chunk progress through SelectFromBBCatalog and UpdateToBBCatalog.
 * These share the BBCatID, chunk counter, BBOrigName, BBCatIDStatus and BBExtension fields with
 * this method. Connection strings go through MaskConnectionStringPassword before they are logged.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Returns true when the staged table held at least one row, even if some or all rows
        /// failed and were only logged. Returns false when there were no rows, or when an exception
        /// escaped the per-row handlers, such as a failure reading the rows, opening the connection
        /// or deleting a staged row. sBatchConnString is used to read and delete staged rows, and
        /// sTransConnectionString for the inserts and the BBCatalog calls. intSetID is passed only
        /// to the reader.
        /// </summary>
        private bool InsertPrimaryCatalogforTransBatch_SQL(string sBatchConnString, int intSetID, string sTransConnectionString)
        {
            // Holds the stored procedure's ExecuteNonQuery result for the current row. Any nonzero
            // value counts as inserted, a negative one included.
            long intID = 0;
            // Carries the identity captured in split mode across rows and is never reset per row.
            // A row whose capture fails therefore leaves the value from an earlier row, or 0 if
            // none succeeded.
            long retID = 0;
            // A new output parameter is attached to each row's stored procedure command, as a
            // parameter can belong to one command only. Its Value is read back only when bSplit
            // is set.
            SqlParameter outputIdParam = new SqlParameter();
            // Becomes true on the first row with a Plugin value and is not cleared afterwards. It
            // is therefore passed as true to UpdateToBBCatalog for every later row of this call.
            bool bPlugin = false;

            // "DB" and "DB-Trans" time the whole call with swTransDB and write Begin and End
            // markers. Each exit path stops the stopwatch under the same condition that started
            // it.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_SQL() => Begin.");
                swTransDB.Start();
            }

            // The detailed modes log both connection strings here, masked, and later the generated
            // INSERT text. The stored procedure path logs its start, result and end through
            // another WriteLogFile overload regardless of this switch.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_SQL().", 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> sBatchConnString : " + MaskConnectionStringPassword(sBatchConnString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> sTransConnectionString : " + MaskConnectionStringPassword(sTransConnectionString), 0, 1);
            }
            try
            {
                // The using block disposes the connection on every exit, including the returns
                // inside it and exceptions caught by the outer handler, while each row also opens
                // and closes it explicitly.
                using (SqlConnection con = new SqlConnection(sTransConnectionString))
                {
                    DataTable dt = new DataTable();
                    // Both readers get the same arguments. The table they return must expose every
                    // column name read below. A missing column only skips the row inside the
                    // insert blocks, but a missing ID column on an inserted row escapes to the
                    // outer catch.
                    if (IsSQLTempDatabase)
                    {
                        dt = GetCatalogTempRecordsforBatch_TempSQL(sBatchConnString, intSetID);
                    }
                    else
                    {
                        dt = GetCatalogTempRecordsforBatch(sBatchConnString, intSetID);
                    }
                    // Declared outside the loop so the inline path's catch can log the query text
                    // built for the failing row.
                    String sqlCmd = "";
                    // A null or empty table skips the loop and returns false, so callers can tell
                    // an empty stage from one that was processed.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // Each row gets its own open, insert, chunk update, close and staged-row
                        // delete. A failure on one row does not stop the rows after it unless it
                        // escapes the per-row handlers.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Opened at the start of every row and closed at its end. If Close
                            // fails and leaves the connection open, this Open throws on the next
                            // row and the outer catch ends the call with false.
                            con.Open();
                            // Reset for every row. It is the only gate for deleting that row's
                            // staged copy at the end of the iteration.
                            bool bInserted = false;
                            // The stored procedure branch fills empty fields with defaults and
                            // passes most values as strings. The inline branch passes text as it
                            // is and converts numeric columns itself.
                            if (IsSPInsert)
                            {
                                try
                                {
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - Start", 3, 1);

                                    // Stored procedure parameters are bound by name, so the order
                                    // of the Add calls below does not matter. Each "@_" name must
                                    // match a parameter of Catalog_Insert_SP.
                                    SqlCommand cmd = new SqlCommand("Catalog_Insert_SP", con);
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandTimeout = intCommandTimeOut;


                                    outputIdParam = new SqlParameter();
                                    outputIdParam.ParameterName = "@ID";
                                    outputIdParam.Size = 8;
                                    outputIdParam.Direction = ParameterDirection.Output;

                                    cmd.Parameters.Add(outputIdParam);
                                    // An empty DateStamp becomes the current time, formatted to
                                    // whole seconds and parsed back with the invariant culture, so
                                    // no fractional seconds are sent. A present value is parsed
                                    // with the current culture and sent as a string in the
                                    // "MM/dd/yyyy h:mm:ss tt" pattern. Example: 2:05:09.750 PM
                                    // becomes 2:05:09 PM.
                                    if (string.IsNullOrEmpty(dt.Rows[i]["DateStamp"].ToString()))
                                        cmd.Parameters.AddWithValue("@_DateStamp", DateTime.ParseExact(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), "MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                                    else
                                        cmd.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(dt.Rows[i]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    // From here on, empty fields get fixed defaults. Most numeric
                                    // fields get "0" and text fields get "". Extension,
                                    // EncryptMethod, SubFolder, BackupLocation, ProcessStage and
                                    // CloudBackupLocation have their own values. The defaults are
                                    // strings, left to the procedure's parameter types.
                                    if (string.IsNullOrEmpty(dt.Rows[i]["SetNameID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_SetNameID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_SetNameID", dt.Rows[i]["SetNameID"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Extension"].ToString()))
                                        cmd.Parameters.AddWithValue("@_Extension", "001");
                                    else
                                        cmd.Parameters.AddWithValue("@_Extension", dt.Rows[i]["Extension"].ToString());
                                    // Takes the raw Extension even when it is empty and "001" was
                                    // sent. UpdateToBBCatalog later receives this raw value.
                                    this.BBExtension = dt.Rows[i]["Extension"].ToString();
                                    if (string.IsNullOrEmpty(dt.Rows[i]["File"].ToString()))
                                        cmd.Parameters.AddWithValue("@_File", "");
                                    else
                                    {
                                        // For BMR rows @_File is built from the first two
                                        // characters of StoreName, not from File: "D_images" gives
                                        // "D_" and then "D:.VHD". Two characters without an
                                        // underscore, such as "DB", are sent unchanged. A
                                        // StoreName shorter than two characters throws and the row
                                        // is skipped. This applies only when File is non-empty.
                                        if (isBMR)
                                        {
                                            string fileName = dt.Rows[i]["StoreName"].ToString();
                                            fileName = fileName.Substring(0, 2);

                                            if (fileName.Contains("_"))
                                            {
                                                fileName = fileName.Replace("_", ":.VHD");
                                            }
                                            cmd.Parameters.AddWithValue("@_File", fileName);
                                        }
                                        else
                                            cmd.Parameters.AddWithValue("@_File", dt.Rows[i]["File"].ToString());
                                    }
                                    // Restore is sent as "0" whatever the staged row holds. The
                                    // inline path does the same with an int.
                                    cmd.Parameters.AddWithValue("@_Restore", "0");
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Status"].ToString()))
                                        cmd.Parameters.AddWithValue("@_Status", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_Status", dt.Rows[i]["Status"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Attributes"].ToString()))
                                        cmd.Parameters.AddWithValue("@_Attributes", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_Attributes", dt.Rows[i]["Attributes"].ToString());
                                    // Exchange Server rows prefer ExchFileName and fall back to
                                    // Filename, which is then sent even if empty. The BMR rewrite
                                    // does not apply to them in this path.
                                    if (!string.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString()) && dt.Rows[i]["Plugin"].ToString() == "Exchange Server")
                                    {
                                        if (!string.IsNullOrEmpty(dt.Rows[i]["ExchFileName"].ToString()))
                                        {
                                            cmd.Parameters.AddWithValue("@_Filename", dt.Rows[i]["ExchFileName"].ToString());
                                        }
                                        else
                                        {
                                            cmd.Parameters.AddWithValue("@_Filename", dt.Rows[i]["Filename"].ToString());
                                        }
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(dt.Rows[i]["Filename"].ToString()))
                                            cmd.Parameters.AddWithValue("@_Filename", "");
                                        else
                                        {
                                            // Same two-character rewrite as for @_File, with a
                                            // lowercase suffix: "D_images" gives "D:.vhd". It runs
                                            // only for non-Exchange rows with a non-empty
                                            // Filename.
                                            if (isBMR)
                                            {
                                                string fileName = dt.Rows[i]["StoreName"].ToString();
                                                fileName = fileName.Substring(0, 2);
                                                if (fileName.Contains("_"))
                                                {
                                                    fileName = fileName.Replace("_", ":.vhd");
                                                }
                                                cmd.Parameters.AddWithValue("@_Filename", fileName);
                                            }
                                            else
                                                cmd.Parameters.AddWithValue("@_Filename", dt.Rows[i]["Filename"].ToString());
                                        }

                                    }
                                    if (string.IsNullOrEmpty(dt.Rows[i]["StoreMethod"].ToString()))
                                        cmd.Parameters.AddWithValue("@_StoreMethod", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_StoreMethod", dt.Rows[i]["StoreMethod"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["StoreName"].ToString()))
                                        cmd.Parameters.AddWithValue("@_StoreName", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_StoreName", dt.Rows[i]["StoreName"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["LongPathID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_LongPathID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_LongPathID", dt.Rows[i]["LongPathID"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["OrigSize"].ToString()))
                                        cmd.Parameters.AddWithValue("@_OrigSize", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_OrigSize", dt.Rows[i]["OrigSize"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["PrepSize"].ToString()))
                                        cmd.Parameters.AddWithValue("@_PrepSize", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_PrepSize", dt.Rows[i]["PrepSize"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["PrepResult"].ToString()))
                                        cmd.Parameters.AddWithValue("@_PrepResult", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_PrepResult", dt.Rows[i]["PrepResult"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["TrfResult"].ToString()))
                                        cmd.Parameters.AddWithValue("@_TrfResult", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_TrfResult", dt.Rows[i]["TrfResult"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["EncryptMethod"].ToString()))
                                        cmd.Parameters.AddWithValue("@_EncryptMethod", "1");
                                    else
                                        cmd.Parameters.AddWithValue("@_EncryptMethod", dt.Rows[i]["EncryptMethod"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["SubFolder"].ToString()))
                                        cmd.Parameters.AddWithValue("@_SubFolder", "/001");
                                    else
                                        cmd.Parameters.AddWithValue("@_SubFolder", dt.Rows[i]["SubFolder"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Patch"].ToString()))
                                        cmd.Parameters.AddWithValue("@_Patch", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_Patch", dt.Rows[i]["Patch"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString()))
                                        cmd.Parameters.AddWithValue("@_PatchName", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_PatchName", dt.Rows[i]["PatchName"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["FullPFolder"].ToString()))
                                        cmd.Parameters.AddWithValue("@_FullPFolder", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_FullPFolder", dt.Rows[i]["FullPFolder"].ToString());
                                    // A non-empty Plugin both fills the parameter and marks
                                    // bPlugin for the chunk updates below.
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString()))
                                        cmd.Parameters.AddWithValue("@_Plugin", "");
                                    else
                                    {
                                        bPlugin = true;
                                        cmd.Parameters.AddWithValue("@_Plugin", dt.Rows[i]["Plugin"].ToString());
                                    }

                                    if (string.IsNullOrEmpty(dt.Rows[i]["BackupLocation"].ToString()))
                                        cmd.Parameters.AddWithValue("@_BackupLocation", "1000");
                                    else
                                        cmd.Parameters.AddWithValue("@_BackupLocation", dt.Rows[i]["BackupLocation"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["DependentFolder"].ToString()))
                                        cmd.Parameters.AddWithValue("@_DependentFolder", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_DependentFolder", dt.Rows[i]["DependentFolder"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["DependentSN"].ToString()))
                                        cmd.Parameters.AddWithValue("@_DependentSN", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_DependentSN", dt.Rows[i]["DependentSN"].ToString());
                                    // An empty ModifiedDate becomes the current time cut to whole
                                    // seconds by formatting and reparsing in the current culture,
                                    // and is sent as a DateTime. A present value is sent as a
                                    // formatted string, like DateStamp.
                                    if (string.IsNullOrEmpty(dt.Rows[i]["ModifiedDate"].ToString()))
                                        cmd.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                    else
                                        cmd.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(dt.Rows[i]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    if (string.IsNullOrEmpty(dt.Rows[i]["PatchResult"].ToString()))
                                        cmd.Parameters.AddWithValue("@_PatchResult", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_PatchResult", dt.Rows[i]["PatchResult"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["LPathID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_LPathID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_LPathID", dt.Rows[i]["LPathID"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["PartialPurge"].ToString()))
                                        cmd.Parameters.AddWithValue("@_PartialPurge", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_PartialPurge", dt.Rows[i]["PartialPurge"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["ProcessStage"].ToString()))
                                        cmd.Parameters.AddWithValue("@_ProcessStage", "4");
                                    else
                                        cmd.Parameters.AddWithValue("@_ProcessStage", dt.Rows[i]["ProcessStage"].ToString());

                                    // FileIndex depends on LPathID and on the directory part of
                                    // FileName. A positive LPathID sends "0". Otherwise the length
                                    // of DirectoryName is sent, except that a three-character
                                    // directory gives "2". Example: "C:\Data\a.txt" has
                                    // DirectoryName "C:\Data" and sends "7", and "C:\a.txt" has
                                    // "C:\" and sends "2".
                                    int intLPathID = 0;
                                    try
                                    {
                                        // The name "FileName" differs from "Filename" above only
                                        // in case, and DataRow lookup falls back to a
                                        // case-insensitive match. Both therefore reach the same
                                        // column when the table has only one of them.
                                        var di = new FileInfo(dt.Rows[i]["FileName"].ToString());
                                        var fileIndex = di.DirectoryName;

                                        // An empty LPathID gives 0 and a positive integer is kept.
                                        // Zero or a negative value gives 0. Any other text makes
                                        // Convert.ToInt32 throw.
                                        if (dt.Rows[i]["LPathID"].ToString() == "")
                                        {
                                            intLPathID = 0;
                                        }
                                        else if (Convert.ToInt32(dt.Rows[i]["LPathID"].ToString()) > 0)
                                        {
                                            intLPathID = Convert.ToInt32(dt.Rows[i]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            intLPathID = 0;
                                        }

                                        if (intLPathID > 0)
                                        {
                                            cmd.Parameters.AddWithValue("@_FileIndex", "0");
                                        }
                                        else
                                        {
                                            // The test trims DirectoryName, but the length sent
                                            // below is untrimmed. A root FileName such as "C:\"
                                            // has a null DirectoryName, so Trim throws and the
                                            // catch sends "0".
                                            if (fileIndex.Trim().Length == 3)
                                            {
                                                cmd.Parameters.AddWithValue("@_FileIndex", "2");
                                            }
                                            else
                                            {
                                                cmd.Parameters.AddWithValue("@_FileIndex", fileIndex.Length.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Reached when FileName is empty (FileInfo throws), when
                                        // DirectoryName is null, or when LPathID is not an
                                        // integer. Only messages that, lowercased, contain one of
                                        // the three phrases go into sTrans_DBError and
                                        // WriteBackupErrorinSessioninfo; every handler in this
                                        // file uses the same test. FileIndex falls back to "0" and
                                        // the row continues.
                                        if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }

                                        intLPathID = 0;
                                        cmd.Parameters.AddWithValue("@_FileIndex", "0");
                                    }

                                    // An empty strVersion is replaced by a fixed version string
                                    // here. The inline path sends strVersion unchanged.
                                    if (string.IsNullOrEmpty(strVersion))
                                        cmd.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                    else
                                        cmd.Parameters.AddWithValue("@_FileVersion", strVersion);

                                    // A present Split must be text that Convert.ToBoolean accepts,
                                    // "True" or "False" in any case. Other text such as "1" throws
                                    // and the row is skipped. An empty value sends the string "0",
                                    // and a present one sends a bool.
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Split"].ToString()))
                                        cmd.Parameters.AddWithValue("@_Split", "0");
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@_Split", Convert.ToBoolean(dt.Rows[i]["Split"].ToString()));
                                    }

                                    // BitBackupModule and SplitCount must be integer text when
                                    // present and are sent as ints. Empty gives 0.
                                    if (dt.Rows[i]["BitBackupModule"].ToString() == "")
                                        cmd.Parameters.AddWithValue("@_BitBackupModule", 0);
                                    else
                                        cmd.Parameters.AddWithValue("@_BitBackupModule", Convert.ToInt32(dt.Rows[i]["BitBackupModule"].ToString()));
                                    if (dt.Rows[i]["SplitCount"].ToString() == "")
                                        cmd.Parameters.AddWithValue("@_SplitCount", 0);
                                    else
                                        cmd.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(dt.Rows[i]["SplitCount"].ToString()));

                                    if (string.IsNullOrEmpty(dt.Rows[i]["CloudBackupLocation"].ToString()))
                                        cmd.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                    else
                                        cmd.Parameters.AddWithValue("@_CloudBackupLocation", dt.Rows[i]["CloudBackupLocation"].ToString());

                                    // S3ID, ODID, GDID and DBXID default to "0" and are otherwise
                                    // sent as strings, leaving conversion to the procedure. The
                                    // inline path converts them to Int32 itself.
                                    if (string.IsNullOrEmpty(dt.Rows[i]["S3ID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_S3ID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_S3ID", dt.Rows[i]["S3ID"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["ODID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_ODID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_ODID", dt.Rows[i]["ODID"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["GDID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_GDID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_GDID", dt.Rows[i]["GDID"].ToString());
                                    if (string.IsNullOrEmpty(dt.Rows[i]["DBXID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_DBXID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_DBXID", dt.Rows[i]["DBXID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["OneDriveFileID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_OneDriveFileID", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_OneDriveFileID", dt.Rows[i]["OneDriveFileID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["GoogleDriveFileID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_GoogleDriveFileID", dt.Rows[i]["GoogleDriveFileID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["BBCatID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_BBCatID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_BBCatID", dt.Rows[i]["BBCatID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_OneDriveDownloadFileID", "");
                                    else
                                        cmd.Parameters.AddWithValue("@_OneDriveDownloadFileID", dt.Rows[i]["OneDriveDownloadFileID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["HyperVCatID"].ToString()))
                                        cmd.Parameters.AddWithValue("@_HyperVCatID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@_HyperVCatID", dt.Rows[i]["HyperVCatID"].ToString());

                                    // The shared chunk fields are cleared for every row before
                                    // SelectFromBBCatalog, so values from an earlier row never
                                    // reach the comparison below. When BBCatID is 0 they stay
                                    // cleared.
                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";

                                    // As for the parameter above, a DBNull or empty BBCatID counts
                                    // as 0.
                                    BBCatID = string.IsNullOrEmpty(dt.Rows[i]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(dt.Rows[i]["BBCatID"]);
                                    if (BBCatID > 0)
                                    {
                                        // Runs before the insert. Whatever TotalChunckCount,
                                        // BBOrigName and BBCatIDStatus hold after it returns
                                        // drives the updates that follow.
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }

                                    intID = cmd.ExecuteNonQuery();
                                    bInserted = intID != 0;

                                    // Each successful insert counts one transferred chunk. If
                                    // TotalChunckTransferCount is 0 before the increment and
                                    // TotalChunckCount is 1, then 1 == 1 and two calls follow,
                                    // first with (false, true), then (true, false). With
                                    // TotalChunckCount 3, 3 != 1 and one (false, false) call is
                                    // made. When BBCatIDStatus is not 1, one (false, false) call
                                    // is made whatever the counts.
                                    if (intID != 0)
                                    {
                                        if (BBCatID > 0)
                                        {
                                            TotalChunckTransferCount++;
                                            if (BBCatIDStatus == 1)
                                            {
                                                if (TotalChunckCount == TotalChunckTransferCount)
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, false, true, sTransConnectionString, bPlugin);
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, true, false, sTransConnectionString, bPlugin);
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, false, false, sTransConnectionString, bPlugin);
                                                }
                                            }
                                            else
                                            {
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, false, false, sTransConnectionString, bPlugin);
                                            }
                                        }
                                    }

                                    // The identity comes from the @ID output parameter after
                                    // execution. A value that cannot be converted is swallowed,
                                    // and retID keeps its earlier value.
                                    if (bSplit)
                                    {
                                        try
                                        {
                                            retID = Convert.ToInt64(outputIdParam.Value);
                                        }
                                        catch (Exception) { }

                                    }

                                    // Logs the ExecuteNonQuery count, not the identity.
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - Result: " + intID, 3, 1);
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - End", 3, 1);

                                    cmd.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    // A failure here affects only the current row. The loop
                                    // continues, and the temporary row is kept.
                                    if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }

                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()) Stored Procedure SQL Ex: " + ex.Message.ToString());
                                }
                                finally
                                {
                                }
                            }
                            else
                            {

                            // The column list and the VALUES list are rebuilt for every row.
                            // PatchName and Plugin appear in both lists only when the row has a
                            // value for them. The parameters added further down follow the same
                            // rule, so the column count, value count and parameter names stay in
                            // step.
                            sqlCmd = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                            if (String.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString()))
                            {
                            }
                            else
                            {
                                sqlCmd += "[PatchName], ";
                            }
                            sqlCmd += "[FullPFolder], ";
                            // bPlugin is set here and again for the VALUES list of the same row.
                            // The second assignment has no further effect.
                            if (String.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString()))
                            {
                            }
                            else
                            {
                                bPlugin = true;
                                sqlCmd += "[Plugin], ";
                            }
                            sqlCmd += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID], [HyperVCatID])";
                            sqlCmd += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                            if (String.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString()))
                            {
                            }
                            else
                            {
                                sqlCmd += "@PatchName, ";
                            }
                            sqlCmd += "@FullPFolder, ";
                            if (String.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString()))
                            {
                            }
                            else
                            {
                                bPlugin = true;
                                sqlCmd += "@Plugin, ";
                            }
                            // In split mode the batch ends with SELECT SCOPE_IDENTITY(). It
                            // returns the identity generated by this INSERT in the same scope,
                            // which is read through ExecuteScalar below.
                            if (bSplit)
                                sqlCmd += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID);SELECT SCOPE_IDENTITY();";
                            else
                                sqlCmd += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID)";
                            // The logged query holds parameter names only, never row values.
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> query : " + sqlCmd, 0, 1);
                            }


                            // Each row gets a new command on the connection opened for that row.
                            // The using block and the Dispose in finally both release it.
                            using (SqlCommand command = new SqlCommand(sqlCmd, con))
                            {
                                try
                                {
                                    // DateStamp has no default in this path. An empty value makes
                                    // Convert.ToDateTime throw, and the row is logged and skipped.
                                    // ModifiedDate below follows the same rule.
                                    command.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(dt.Rows[i]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    if (dt.Rows[i]["SetNameID"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@SetNameID", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(dt.Rows[i]["SetNameID"].ToString()));
                                    }
                                    // Text columns such as Extension, Attributes, StoreName,
                                    // SubFolder and FullPFolder are sent as they are in this path,
                                    // empty strings included. Numeric columns go through
                                    // Convert.ToInt32 or ToInt64, so non-numeric text throws for
                                    // the row.
                                    command.Parameters.AddWithValue("@Extension", dt.Rows[i]["Extension"].ToString());
                                    this.BBExtension = dt.Rows[i]["Extension"].ToString();
                                    // Here the BMR rewrite of @File applies whether or not File is
                                    // empty and replaces the File column entirely. A StoreName
                                    // under two characters still throws.
                                    if (isBMR)
                                    {
                                        string fileName = dt.Rows[i]["StoreName"].ToString();
                                        fileName = fileName.Substring(0, 2);

                                        if (fileName.Contains("_"))
                                        {
                                            fileName = fileName.Replace("_", ":.VHD");
                                        }
                                        command.Parameters.AddWithValue("@File", fileName);
                                    }
                                    else
                                        command.Parameters.AddWithValue("@File", dt.Rows[i]["File"].ToString());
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
                                    // BMR is checked before the Exchange Server rule here, so a
                                    // BMR row never uses ExchFileName. The stored procedure path
                                    // checks Exchange first.
                                    if (isBMR)
                                    {
                                        string fileName = dt.Rows[i]["StoreName"].ToString();
                                        fileName = fileName.Substring(0, 2);
                                        if (fileName.Contains("_"))
                                        {
                                            fileName = fileName.Replace("_", ":.vhd");
                                        }
                                        command.Parameters.AddWithValue("@Filename", fileName);
                                    }
                                    else
                                    {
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
                                    if (dt.Rows[i]["OrigSize"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@OrigSize", 0);
                                    }
                                    else
                                    {
                                        // OrigSize and PrepSize are converted to Int64, so sizes
                                        // beyond the Int32 range are kept. The other numeric
                                        // columns use Int32 and throw an overflow on larger
                                        // values.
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
                                    // An empty EncryptMethod is sent as 0 here. The stored
                                    // procedure path sends "1".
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
                                    // Must agree with the checks that put [PatchName] and
                                    // @PatchName into the SQL text. The same holds for Plugin
                                    // below.
                                    if (String.IsNullOrEmpty(dt.Rows[i]["PatchName"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@PatchName", dt.Rows[i]["PatchName"].ToString());
                                    }
                                    command.Parameters.AddWithValue("@FullPFolder", dt.Rows[i]["FullPFolder"].ToString());
                                    if (String.IsNullOrEmpty(dt.Rows[i]["Plugin"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Plugin", dt.Rows[i]["Plugin"].ToString());
                                    }
                                    // BackupLocation, DependentFolder, DependentSN, PartialPurge
                                    // and ProcessStage go through as strings, empty included. The
                                    // stored procedure path substitutes defaults for several of
                                    // them.
                                    command.Parameters.AddWithValue("@BackupLocation", dt.Rows[i]["BackupLocation"].ToString());
                                    command.Parameters.AddWithValue("@DependentFolder", dt.Rows[i]["DependentFolder"].ToString());
                                    command.Parameters.AddWithValue("@DependentSN", dt.Rows[i]["DependentSN"].ToString());
                                    command.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(dt.Rows[i]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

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

                                    // intLPathID stays 0 in this path, so FileIndex comes from
                                    // the directory length. An empty FileName (FileInfo throws) or
                                    // a root path such as "C:\" (no DirectoryName) gives FileIndex
                                    // 0, as in the stored procedure path, and the row is still
                                    // inserted.
                                    int intLPathID = 0;
                                    string fileIndex = null;
                                    try { fileIndex = new FileInfo(dt.Rows[i]["FileName"].ToString()).DirectoryName; }
                                    catch (Exception) { }
                                    if (intLPathID > 0 || fileIndex == null)
                                    {
                                        command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                    }
                                    else
                                    {
                                        if (fileIndex.Trim().Length == 3)
                                        {
                                            command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                        }
                                        else
                                        {
                                            // The length sent here is of the trimmed directory
                                            // name. The stored procedure path sends the untrimmed
                                            // length.
                                            command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(fileIndex.Trim().Length.ToString()));
                                        }
                                    }
                                    // strVersion is sent with no fallback for an empty value.
                                    command.Parameters.AddWithValue("@FileVersion", strVersion);
                                    if (string.IsNullOrEmpty(dt.Rows[i]["Split"].ToString()))
                                        command.Parameters.AddWithValue("@Split", "0");
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Split", Convert.ToBoolean(dt.Rows[i]["Split"].ToString()));
                                    }
                                    if (dt.Rows[i]["BitBackupModule"].ToString() == "")
                                        command.Parameters.AddWithValue("@BitBackupModule", 0);
                                    else
                                        command.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(dt.Rows[i]["BitBackupModule"].ToString()));
                                    if (dt.Rows[i]["SplitCount"].ToString() == "")
                                        command.Parameters.AddWithValue("@SplitCount", 0);
                                    else
                                        command.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(dt.Rows[i]["SplitCount"].ToString()));

                                    // CloudBackupLocation is sent as stored, with no default for
                                    // empty.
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

                                    command.Parameters.AddWithValue("@OneDriveFileID", dt.Rows[i]["OneDriveFileID"].ToString());
                                    command.Parameters.AddWithValue("@GoogleDriveFileID", dt.Rows[i]["GoogleDriveFileID"].ToString());

                                    // BBCatID, OneDriveDownloadFileID and HyperVCatID keep the
                                    // same defaults in both paths: empty gives "0", "" and "0".
                                    if (string.IsNullOrEmpty(dt.Rows[i]["BBCatID"].ToString()))
                                        command.Parameters.AddWithValue("@BBCatID", "0");
                                    else
                                        command.Parameters.AddWithValue("@BBCatID", dt.Rows[i]["BBCatID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                        command.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                    else
                                        command.Parameters.AddWithValue("@OneDriveDownloadFileID", dt.Rows[i]["OneDriveDownloadFileID"].ToString());

                                    if (string.IsNullOrEmpty(dt.Rows[i]["HyperVCatID"].ToString()))
                                        command.Parameters.AddWithValue("@HyperVCatID", "0");
                                    else
                                        command.Parameters.AddWithValue("@HyperVCatID", dt.Rows[i]["HyperVCatID"].ToString());

                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";

                                    // Converts the column value itself, not its string, so a
                                    // BBCatID that is not numeric throws here and the row is
                                    // skipped.
                                    BBCatID = string.IsNullOrEmpty(dt.Rows[i]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(dt.Rows[i]["BBCatID"]);
                                    if (BBCatID > 0)
                                    {
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }
                                    int ID = 0;

                                    // Serializes the insert and the BBCatalog updates with any
                                    // other code that locks on this same instance.
                                    lock (this)
                                    {
                                        command.CommandTimeout = intCommandTimeOut;
                                        // In split mode the identity is captured, and ID is 1
                                        // when one came back, so the chunk update block below
                                        // runs for split rows too.
                                        if (bSplit)
                                        {
                                            // A DBNull result makes Convert.ToInt64 throw. The row
                                            // then goes to the catch below with bInserted still
                                            // false.
                                            retID = Convert.ToInt64(command.ExecuteScalar());
                                            ID = retID != 0 ? 1 : 0;
                                        }
                                        else
                                            ID = command.ExecuteNonQuery();
                                        bInserted = ID != 0;

                                        // The same chunk rule as in the stored procedure path. One
                                        // transfer is counted per insert, and the counts decide
                                        // between one call and two calls.
                                        if (ID != 0)
                                        {
                                            if (BBCatID > 0)
                                            {
                                                TotalChunckTransferCount++;
                                                if (BBCatIDStatus == 1)
                                                {
                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, false, true, sTransConnectionString, bPlugin);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, true, false, sTransConnectionString, bPlugin);
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, false, false, sTransConnectionString, bPlugin);
                                                    }
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, this.BBExtension, false, false, sTransConnectionString, bPlugin);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on this row is logged along with the masked
                                    // connection strings and the generated query. The loop then
                                    // carries on to close the connection and keeps the temporary
                                    // row.
                                    if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Trans ConnString : " + MaskConnectionStringPassword(sTransConnectionString), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Batch ConnString : " + MaskConnectionStringPassword(sBatchConnString), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Query : " + sqlCmd, 0, 1);
                                }
                                finally
                                {
                                    try
                                    {
                                        // Wrapped so that a Dispose failure is logged and does not
                                        // reach the outer catch. The using block disposes again
                                        // afterwards, with no further effect.
                                        command.Dispose();
                                    }
                                    catch (Exception ex)
                                    {
                                        if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL(command.Dispose)). Exx -- " + ex.Message.ToString(), 0, 1);
                                    }
                                }
                            }
                        }
                        try
                        {
                            // Reached for each row, whichever path ran and whether or not its
                            // insert failed, so the next row's Open normally starts from a closed
                            // connection.
                            con.Close();
                        }
                        catch (Exception ex)
                        {
                            if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL(con.Close)). Exx -- " + ex.Message.ToString(), 0, 1);
                        }
                        try
                        {
                                if (bSplit)
                                {
                                    // catID receives retID after every row in split mode. After
                                    // the loop it holds the most recently captured identity, or 0
                                    // if none was captured.
                                    catID = retID;
                                }
                        }
                        catch (Exception) { }
                        // The temporary row is deleted only after its insert succeeded. If the
                        // delete reports failure, it is tried once more and the second result is
                        // ignored.
                        if (bInserted && !DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dt.Rows[i]["ID"].ToString())))
                        {
                            DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dt.Rows[i]["ID"].ToString()));
                        }
                        
                    }
                        // Disposed only after the loop, because each iteration still reads its ID
                        // column for the delete.
                        try
                        {
                            dt.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop(); string strswTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strswTransDB);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.");
                            WriteLogFile(" ");
                        }
                        // True means the rows were processed, not that every one was inserted.
                        // Failed rows stay staged.
                        return true;
                    }
                    else
                    {
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop(); string strswTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strswTransDB);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.");
                            WriteLogFile(" ");
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {

                // Handles failures outside the per-row handlers, such as reading the staged rows,
                // opening the connection, a non-integer ID at the delete step, or an exception
                // from the delete itself. False is returned even if earlier rows were already
                // inserted and deleted.
                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")) || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()).. Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Trans ConnString : " + MaskConnectionStringPassword(sTransConnectionString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Batch ConnString : " + MaskConnectionStringPassword(sBatchConnString), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop(); string strswTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strswTransDB);
                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.");
                    WriteLogFile(" ");
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the connection string with any Password, Pwd or "Jet OLEDB:Database Password"
        /// value replaced by "*****", so log lines do not carry those values.
        /// DbConnectionStringBuilder matches keys regardless of case, so "PWD=x" is masked too. The
        /// result is the builder's own serialization, so spacing and quoting can differ from the
        /// input. The method is static and reads no instance state.
        /// </summary>
        private static string MaskConnectionStringPassword(string sConnString)
        {
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                // Assigning ConnectionString parses it. A malformed string throws here, and the
                // catch returns only "*****", hiding the whole string.
                builder.ConnectionString = sConnString;
                foreach (string sKey in new[] { "Password", "Pwd", "Jet OLEDB:Database Password" })
                {
                    // Checked first so that masking adds no key the input lacked. Assigning a
                    // missing key through the indexer would add it.
                    if (builder.ContainsKey(sKey))
                        builder[sKey] = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "*****";
            }
        }
    }
}
