/*
 * Checks one pending transfer row against the file that was actually sent and, if they match,
 * records it as a row of the SQL Server Catalog table. The insert method takes its source row from
 * the shared objDTtransfer table, either at the caller's index or from a copy filtered by store
 * name. It then calls Catalog_Insert_SP or runs a parameterized INSERT, chosen by IsSPInsert.
 * Block-backup state lives in instance fields that SelectFromBBCatalog fills before the insert and
 * UpdateToBBCatalog uses after it. The masking helper keeps passwords out of logged connection
 * strings.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Forms;

using Dart.PowerTCP.Ftp; 
using Xceed.FileSystem;
using Xceed.Zip;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Rebuilds the connection string with any password replaced by asterisks so it can be
        /// written to logs. A string the builder cannot parse returns a fixed placeholder instead
        /// of throwing, so a logging call never fails because of it.
        /// </summary>
        private static string MaskConnectionStringForLog(string sConnectionString)
        {
            // Parsing happens in the builder's constructor. A malformed key-value pair or an
            // unknown keyword raises an exception there, and the catch below turns it into the
            // placeholder.
            try
            {
                // A null connection string is treated as empty, which the builder accepts and
                // which yields an empty result.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(sConnectionString ?? "");
                // Only a non-empty password is replaced. Other keys such as the user id are
                // written out unchanged.
                if (!string.IsNullOrEmpty(builder.Password))
                    builder.Password = "*****";
                // The returned text is rebuilt from the parsed keys rather than copied, so its
                // spelling and order can differ from the input. For example, a Server key comes
                // back as Data Source, and a password of any length appears as five asterisks.
                return builder.ConnectionString;
            }
            catch
            {
                // The placeholder carries no part of the input, so a string that cannot be parsed
                // never puts its password into the log.
                return "(not shown)";
            }
        }

        /// <summary>
        /// Records one transferred file from the pending transfer table (objDTtransfer, row count)
        /// in the Catalog table. The row must agree with the transferred file on PrepSize, FileName
        /// and StoreName. The insert goes through Catalog_Insert_SP when IsSPInsert is set, and
        /// otherwise through a built INSERT. For block-backup rows (BBCatID &gt; 0) the chunk
        /// progress is also updated. count must be a valid row index of objDTtransfer, because the
        /// checks index it before any try block.
        /// </summary>
        private bool InsertPrimaryCatalogforServerTransfer_SQL(string sTransConnectionString, int count, int intFileID, string sStoreName, string sActualFileName, string sTrfrSubFolder, string sPrepSize)
        {
            // bAlpha starts false and turns true only when the row's Plugin is non-empty. Its
            // value is passed to every UpdateToBBCatalog call made below.
            bool bAlpha=false;
            // In split mode iNewID receives the new Catalog identity. The procedure path reads it
            // from the @ID output parameter and the query path from ExecuteScalar. It is copied
            // into catID after the connection is closed.
            long iNewID = 0;
            // The output parameter object is created on every call but is added to a command only
            // in the procedure path. The query path gets the identity through SCOPE_IDENTITY
            // instead.
            SqlParameter outputIdParam1 = new SqlParameter();
            // iInsertResult holds the row count from the procedure call and decides whether chunk
            // progress is recorded. The query path keeps its own iResult for the same purpose.
            long iInsertResult=0;
            // bInserted becomes true right after the execute call returns and before any
            // block-backup update. An exception thrown later by UpdateToBBCatalog is logged by the
            // handler, but the method still answers true.
            bool bInserted = false;
            // arrIndex keeps the caller's row index for the MST log, where it is printed as iVal.
            // arrRecord holds the parsed LPathID that decides the FileIndex value.
            int arrIndex = 0, arrRecord;

            // The stopwatch starts only for these log modes, and the same modes stop it on every
            // exit that reaches a database branch. The early false returns leave it running.
            if (strNpLog == "True" || strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                // The begin marker uses the same log arguments as the End markers written on the
                // database exits, so a matched pair brackets one call in that log.
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => Begin.", 0, 0, 0, "");
                // Start resumes a stopwatch without clearing it. The elapsed time logged at the
                // end therefore includes any time already on swTransDB unless it was reset before
                // this call.
                swTransDB.Start();
            }

            // MST mode writes the row's values next to the actual ones before validation, so a
            // later mismatch can be traced in the per-file log.
            if (strNpLog == "MST")
            {
                // The first line goes to the log with file id 0 and no subfolder. The next three
                // carry intFileID and sTrfrSubFolder, the pair used by the other per-file MST
                // entries.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Actual FileName : " + sActualFileName + ". - SubFolder : " + sTrfrSubFolder, 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Actual FileName : " + sActualFileName, 0, 1, intFileID, sTrfrSubFolder);
                // These reads index objDTtransfer at count outside any try block. A count past the
                // last row throws out of the method here in MST mode, and at the PrepSize check in
                // other modes, instead of being logged as a failed insert.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Error FileName : " + objDTtransfer.Rows[count]["FileName"].ToString(), 0, 1, intFileID, sTrfrSubFolder);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Error File : " + objDTtransfer.Rows[count]["File"].ToString(), 0, 1, intFileID, sTrfrSubFolder);
            }

            // The PrepSize check runs first and compares strings exactly. A value such as "1024"
            // will not match "1024.0" or " 1024", so both sides must be formatted the same way by
            // their producers.
            if (objDTtransfer.Rows[count]["PrepSize"].ToString() != sPrepSize)
            {
                if (strNpLog == "MST")
                {
                    // Only the fact of the mismatch is logged here. To see which side differed,
                    // compare with the values written by the MST block above.
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Actual PrepSize and dt PrepSize mismatched...", 0, 1, 0, "");
                }

                // The return value alone cannot tell this rejection apart from a failed insert,
                // because both answer false. No End line is written on this exit.
                return false;
            }

            // The file name check also compares exact, case-sensitive strings. Any difference in
            // path casing or separators rejects the entry before the database is touched.
            if (objDTtransfer.Rows[count]["FileName"].ToString() != sActualFileName)
            {
                if (strNpLog == "MST")
                {
                    // Only the mismatch is noted here. The actual name and the row's name were
                    // already written before validation.
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Actual FileName and dt Filename mismatched...", 0, 1, 0, "");
                }
                // This check runs only after PrepSize has matched, so a row that differs in both
                // is reported only as a PrepSize mismatch.
                return false;
            }

            // The caller's original index is kept for logging, because count may be reset to 0
            // when the store name does not match.
            arrIndex = count;

            // bFalseStoreName can become true only in the filtered branch, and only when the
            // copy's first row still differs from sStoreName by exact comparison.
            bool bFalseStoreName = false;
            // The empty table created here is replaced in every branch before it is read, either
            // by the shared table or by the filtered copy.
            DataTable dt = new DataTable();
            // When the row's store name matches, the shared table is used as is and count keeps
            // pointing at the caller's row. Otherwise a filtered copy replaces it and count is
            // reset, so later reads of dt.Rows[count] refer to that copy.
            if (objDTtransfer.Rows[count]["StoreName"].ToString() == sStoreName)
            {
                // dt now refers to the same table object as objDTtransfer. Every later read uses
                // the caller's row directly, the same row whose PrepSize and FileName were just
                // checked.
                dt = objDTtransfer;
            }
            else
            {

                if (strNpLog == "MST")
                {
                    // The separator line marks where a store-name mismatch block starts in the
                    // general MST log.
                    WriteLogFile(" *** ", 0, 1, 0, "");
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> StoreName MISMATCHED...", 0, 1, 0, "");
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Actual StoreName : " + sStoreName, 0, 1, 0, "");
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> Error StoreName : " + objDTtransfer.Rows[count]["StoreName"].ToString(), 0, 1, 0, "");
                }

                // The view compares strings according to the table's CaseSensitive setting, which
                // is false unless set. The filter can therefore match a store name that differs
                // only in letter case.
                DataView view = new DataView(objDTtransfer);
                // The filter value doubles any single quote because DataView.RowFilter takes a
                // string literal. A store name like O'Neil becomes 'O''Neil' in the expression.
                view.RowFilter = "StoreName = '" + Convert.ToString(sStoreName).Replace("'", "''") + "'";
                // ToTable copies the rows. Writes to dt after this point do not reach
                // objDTtransfer.
                dt = view.ToTable();
                // With a case-insensitive table, a requested name Store1 also selects a row
                // holding STORE1. The exact comparison on the first row then flags it. Rows
                // further down the copy are not examined by that comparison.
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Row 0 of the filtered copy becomes the source row from here on, not the row
                    // at arrIndex.
                    count = 0;
                    // If even the first filtered row does not carry the requested store name, the
                    // method returns false below without opening a connection.
                    if (dt.Rows[count]["StoreName"].ToString() != sStoreName)
                        bFalseStoreName = true;
                }
                else
                {
                    // An empty filter result falls back to the full shared table, with count still
                    // set to the caller's index.
                    dt = objDTtransfer;
                }

                if (strNpLog == "MST")
                {
                    // The new table size, the index in use and the caller's original index are
                    // logged side by side. A reset of count shows up as count 0 next to a non-zero
                    // iVal.
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> new dt.Rows.Count : " + dt.Rows.Count, 0, 1, 0, "");
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> count : " + count, 0, 1, 0, "");
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> iVal : " + arrIndex, 0, 1, 0, "");
                    // dt.Rows[count] is row 0 of the copy here, or the caller's row in the
                    // fallback. This line therefore shows which row the insert will actually read.
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> New StoreName : " + dt.Rows[count]["StoreName"].ToString(), 0, 1, 0, "");
                }


                // In the fallback to the shared table this flag stays false, so the insert goes
                // ahead with the caller's row even though its store name differs from sStoreName.
                if (bFalseStoreName)
                {
                    if (strNpLog == "MST")
                    {
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> bFalseStoreName : " + bFalseStoreName.ToString(), 0, 1, 0, "");
                        WriteLogFile(" ", 0, 1, 0, "");

                    }
                    // This exit, like the two before it, happens before any connection object is
                    // created.
                    return false;
                }

                if (strNpLog == "MST")
                {
                    // The blank line closes the mismatch block in the MST log.
                    WriteLogFile(" ", 0, 1, 0, "");
                }
            }

            // The connection string is logged only through the masking helper so that no password
            // reaches the log.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                // Trans mode writes these details but did not start the stopwatch, while True mode
                // does both. DB and DB-Trans time the call without writing this block.
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL().", 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> sTransConnectionString : " + MaskConnectionStringForLog(sTransConnectionString), 0, 1, 0, "");
                // IsSPInsert is an instance field, and below it decides which of the two insert
                // paths runs for this call.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> IsSPInsert : " + IsSPInsert.ToString(), 0, 1, 0, "");
                // This count is the value after any reset. It can be 0 while the row the caller
                // named sits at another index of the shared table.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> count : " + count, 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> sStoreName : " + sStoreName, 0, 1, 0, "");
            }

            if (strNpLog == "MST")
            {
                // The MST per-file log gets the same indexes with intFileID and sTrfrSubFolder, so
                // they appear next to that file's other entries.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> iVal : " + arrIndex, 0, 1, intFileID, sTrfrSubFolder);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> count : " + count, 0, 1, intFileID, sTrfrSubFolder);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> sStoreName : " + sStoreName, 0, 1, intFileID, sTrfrSubFolder);
                // Comparing this shared-table size with the dt.Rows.Count line below shows whether
                // the filtered copy is in use.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, intFileID, sTrfrSubFolder);
                
                // The try keeps a logging failure from stopping the insert.
                try { WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> dt.Rows.Count : " + dt.Rows.Count, 0, 1, intFileID, sTrfrSubFolder); }
                catch { }
            }

            // query stays empty in the procedure path, so the Query line written by the outer
            // handler is blank for failures on that path.
            String query = "";

            // All database work sits inside this try. An exception that the inner handlers do not
            // catch still ends in a logged false.
            try
            {

                // The using block disposes the connection on every exit from it, including the two
                // return statements inside.
                using (SqlConnection con = new SqlConnection(sTransConnectionString))
                {
                    // An empty table means there is nothing to insert. The connection stays closed
                    // and the method returns false after logging the elapsed time.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // If opening fails, for example because the server name or the login is
                        // wrong, both insert paths are skipped and control goes to the outer
                        // handler.
                        con.Open();

                        if (IsSPInsert)
                        {
                            try
                            {
                                // This log condition, repeated below, covers the four modes that
                                // report database steps. MST mode stays silent here.
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                {
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") - Stored Procedure - Start", 0, 1, 0, "");
                                }

                                // The stored procedure takes every column as a parameter,
                                // including optional ones, so each empty field is replaced by a
                                // default value instead of being left out.
                                SqlCommand cmd = new SqlCommand("Catalog_Insert_SP", con);
                                // With CommandType.StoredProcedure the text is a procedure name,
                                // and SqlClient binds parameters by name. The order in which they
                                // are added below does not have to match the procedure's
                                // declaration.
                                cmd.CommandType = CommandType.StoredProcedure;
                                // CommandTimeout is given in seconds, and a value of 0 lets the
                                // call wait without limit.
                                cmd.CommandTimeout = intCommandTimeOut; 
                    
                                // @ID is an output parameter of 8 bytes for the new identity. Its
                                // value is read only when bSplit is set.
                                outputIdParam1.ParameterName = "@ID";
                                // The size of 8 bytes fits the Int64 that Convert.ToInt64 reads
                                // back after the call.
                                outputIdParam1.Size = 8;
                                outputIdParam1.Direction = ParameterDirection.Output;
                                cmd.Parameters.Add(outputIdParam1);

                                // An empty DateStamp becomes the current local time. The text
                                // round trip drops fractional seconds, so 12:03:07.845 is stored
                                // as 12:03:07.
                                if (string.IsNullOrEmpty(dt.Rows[count]["DateStamp"].ToString()))
                                    cmd.Parameters.AddWithValue("@_DateStamp", DateTime.ParseExact(System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), "MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                                else
                                    cmd.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(dt.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                // AddWithValue infers the type from the value, so string defaults
                                // such as "0" are sent as text. The server must convert them to
                                // the procedure's parameter types.
                                if (string.IsNullOrEmpty(dt.Rows[count]["SetNameID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_SetNameID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_SetNameID", dt.Rows[count]["SetNameID"].ToString());

                                // An empty Extension is sent as "001" in this path, while the
                                // query path sends the empty string unchanged.
                                if (string.IsNullOrEmpty(dt.Rows[count]["Extension"].ToString()))
                                    cmd.Parameters.AddWithValue("@_Extension", "001");
                                else
                                    cmd.Parameters.AddWithValue("@_Extension", dt.Rows[count]["Extension"].ToString());

                                // BBExtension is taken from the raw row value even when the
                                // parameter got the "001" default. The block-backup update
                                // therefore receives an empty extension in that case.
                                BBExtension = dt.Rows[count]["Extension"].ToString();

                                // An empty File column gives an empty File even for BMR rows. The
                                // store-name rule below applies only when File has a value.
                                if (string.IsNullOrEmpty(dt.Rows[count]["File"].ToString()))
                                {
                                    cmd.Parameters.AddWithValue("@_File", "");
                                }
                                else
                                {
                                    // For BMR rows, File is derived from the first two characters
                                    // of the store name, not from the File column. Any underscore
                                    // in those two characters becomes ":.VHD", so "C_xyz" gives
                                    // "C:.VHD". A store name shorter than two characters makes
                                    // Substring throw, and the handler below logs it without
                                    // inserting.
                                    if (isBMR)
                                    {
                                        // The store name comes from the row being inserted. After
                                        // a store-name reset, that row is row 0 of the filtered
                                        // copy.
                                        string str = dt.Rows[count]["StoreName"].ToString();
                                        // Substring(0, 2) requires the store name to be at least
                                        // two characters long.
                                        str = str.Substring(0, 2); // first two characters of the store name
                                        // A two-character prefix without an underscore is passed
                                        // unchanged, so a store name starting with "AB" gives
                                        // "AB".
                                        if (str.Contains("_"))
                                        {
                                            str = str.Replace("_", ":.VHD");
                                        }
                                        // In this path, BMR rows never use the File column's own
                                        // text.
                                        cmd.Parameters.AddWithValue("@_File", str);
                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => File : " + str, 0, 1, 0, "");
                                        }
                                    }
                                    else
                                    {
                                        // Non-BMR rows pass the File column unchanged, after the
                                        // empty check above.
                                        cmd.Parameters.AddWithValue("@_File", dt.Rows[count]["File"].ToString());
                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => File : " + dt.Rows[count]["File"].ToString(), 0, 1, 0, "");
                                        }
                                    }
                                }

                                // Restore is always inserted as 0 for a freshly transferred entry.
                                cmd.Parameters.AddWithValue("@_Restore", "0");

                                // Status defaults to the text "0" here and to the number 0 in the
                                // query path. Non-empty text is passed on without a numeric check
                                // in this path.
                                if (string.IsNullOrEmpty(dt.Rows[count]["Status"].ToString()))
                                    cmd.Parameters.AddWithValue("@_Status", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_Status", dt.Rows[count]["Status"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["Attributes"].ToString()))
                                    cmd.Parameters.AddWithValue("@_Attributes", "");
                                else
                                    cmd.Parameters.AddWithValue("@_Attributes", dt.Rows[count]["Attributes"].ToString());

                                // An empty Filename gives an empty value even for an Exchange row
                                // whose ExchFileName is set, because ExchFileName is read only
                                // inside the non-empty branch.
                                if (string.IsNullOrEmpty(dt.Rows[count]["Filename"].ToString()))
                                {
                                    cmd.Parameters.AddWithValue("@_Filename", "");
                                }
                                else
                                {
                                    // Filename for BMR rows follows the same two-character rule as
                                    // File but uses a lower-case ":.vhd", so "C_" gives "C:.vhd".
                                    if (isBMR)
                                    {
                                        // The same prefix rule as for File, read from the same
                                        // row.
                                        string str = dt.Rows[count]["StoreName"].ToString();
                                        str = str.Substring(0, 2); // first two characters of the store name
                                        if (str.Contains("_"))
                                        {
                                            // A store name "D_backup" gives "D:.vhd" here and
                                            // "D:.VHD" for File, so the two values differ only in
                                            // letter case.
                                            str = str.Replace("_", ":.vhd");
                                        }
                                        cmd.Parameters.AddWithValue("@_Filename", str);
                                    }
                                    else
                                    {
                                        // Exchange Server rows store ExchFileName as the catalog
                                        // file name when it is present, and otherwise fall back to
                                        // Filename.
                                        if (!string.IsNullOrEmpty(dt.Rows[count]["Plugin"].ToString()) && dt.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                        {
                                            // This branch is reached only when Plugin is exactly
                                            // "Exchange Server", compared case-sensitively. A
                                            // value such as "exchange server" takes the plain
                                            // Filename branch.
                                            if (!string.IsNullOrEmpty(dt.Rows[count]["ExchFileName"].ToString()))
                                            {
                                                cmd.Parameters.AddWithValue("@_Filename", dt.Rows[count]["ExchFileName"].ToString());
                                            }
                                            else
                                            {
                                                cmd.Parameters.AddWithValue("@_Filename", dt.Rows[count]["Filename"].ToString());
                                            }
                                        }
                                        else
                                            cmd.Parameters.AddWithValue("@_Filename", dt.Rows[count]["Filename"].ToString());
                                    }
                                }

                                // StoreMethod defaults to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["StoreMethod"].ToString()))
                                    cmd.Parameters.AddWithValue("@_StoreMethod", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_StoreMethod", dt.Rows[count]["StoreMethod"].ToString());

                                // An empty StoreName is sent as "" here. In practice the row
                                // reached this point only after its name matched sStoreName, or
                                // through the fallback to the caller's row.
                                if (string.IsNullOrEmpty(dt.Rows[count]["StoreName"].ToString()))
                                    cmd.Parameters.AddWithValue("@_StoreName", "");
                                else
                                {
                                    cmd.Parameters.AddWithValue("@_StoreName", dt.Rows[count]["StoreName"].ToString());
                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                    {
                                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => StoreName : " + dt.Rows[count]["StoreName"].ToString(), 0, 1, 0, "");
                                    }
                                }

                                // LongPathID is sent only on this path. The built INSERT below has
                                // no LongPathID column, so on that path the table decides its
                                // value.
                                if (string.IsNullOrEmpty(dt.Rows[count]["LongPathID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_LongPathID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_LongPathID", dt.Rows[count]["LongPathID"].ToString());

                                // Sizes travel as text in this path, so a size beyond the Int32
                                // range, such as "3221225472", is passed without any conversion
                                // here.
                                if (string.IsNullOrEmpty(dt.Rows[count]["OrigSize"].ToString()))
                                    cmd.Parameters.AddWithValue("@_OrigSize", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_OrigSize", dt.Rows[count]["OrigSize"].ToString());

                                // After a store-name reset, this PrepSize comes from row 0 of the
                                // copy, which was never compared with sPrepSize. Only the caller's
                                // row passed that check.
                                if (string.IsNullOrEmpty(dt.Rows[count]["PrepSize"].ToString()))
                                    cmd.Parameters.AddWithValue("@_PrepSize", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_PrepSize", dt.Rows[count]["PrepSize"].ToString());

                                // PrepResult and TrfResult each default to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["PrepResult"].ToString()))
                                    cmd.Parameters.AddWithValue("@_PrepResult", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_PrepResult", dt.Rows[count]["PrepResult"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["TrfResult"].ToString()))
                                    cmd.Parameters.AddWithValue("@_TrfResult", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_TrfResult", dt.Rows[count]["TrfResult"].ToString());

                                // The procedure path defaults an empty EncryptMethod to 1, while
                                // the query path below defaults it to 0.
                                if (string.IsNullOrEmpty(dt.Rows[count]["EncryptMethod"].ToString()))
                                    cmd.Parameters.AddWithValue("@_EncryptMethod", "1");
                                else
                                    cmd.Parameters.AddWithValue("@_EncryptMethod", dt.Rows[count]["EncryptMethod"].ToString());

                                // An empty SubFolder defaults to "/001" here. The query path
                                // passes the raw value, which may be empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["SubFolder"].ToString()))
                                    cmd.Parameters.AddWithValue("@_SubFolder", "/001");
                                else
                                    cmd.Parameters.AddWithValue("@_SubFolder", dt.Rows[count]["SubFolder"].ToString());

                                // Patch defaults to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["Patch"].ToString()))
                                    cmd.Parameters.AddWithValue("@_Patch", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_Patch", dt.Rows[count]["Patch"].ToString());

                                // An empty PatchName is sent as "" here. The query path leaves the
                                // column out so the table default applies.
                                if (string.IsNullOrEmpty(dt.Rows[count]["PatchName"].ToString()))
                                    cmd.Parameters.AddWithValue("@_PatchName", "");
                                else
                                    cmd.Parameters.AddWithValue("@_PatchName", dt.Rows[count]["PatchName"].ToString());

                                // FullPFolder defaults to empty text.
                                if (string.IsNullOrEmpty(dt.Rows[count]["FullPFolder"].ToString()))
                                    cmd.Parameters.AddWithValue("@_FullPFolder", "");
                                else
                                    cmd.Parameters.AddWithValue("@_FullPFolder", dt.Rows[count]["FullPFolder"].ToString());

                                // This is the same non-empty test the query path uses for bAlpha,
                                // so both paths set the flag under the same condition.
                                if (string.IsNullOrEmpty(dt.Rows[count]["Plugin"].ToString()))
                                    cmd.Parameters.AddWithValue("@_Plugin", "");
                                else
                                {
                                    // bAlpha marks that a plugin is set, and it is passed on to
                                    // every block-backup catalog update.
                                    bAlpha = true;
                                    cmd.Parameters.AddWithValue("@_Plugin", dt.Rows[count]["Plugin"].ToString());
                                }

                                // An empty BackupLocation defaults to "1000" in the procedure path
                                // only.
                                if (string.IsNullOrEmpty(dt.Rows[count]["BackupLocation"].ToString()))
                                    cmd.Parameters.AddWithValue("@_BackupLocation", "1000");
                                else
                                    cmd.Parameters.AddWithValue("@_BackupLocation", dt.Rows[count]["BackupLocation"].ToString());


                                // DependentFolder and DependentSN default to empty text in this
                                // path.
                                if (string.IsNullOrEmpty(dt.Rows[count]["DependentFolder"].ToString()))
                                    cmd.Parameters.AddWithValue("@_DependentFolder", "");
                                else
                                    cmd.Parameters.AddWithValue("@_DependentFolder", dt.Rows[count]["DependentFolder"].ToString());


                                if (string.IsNullOrEmpty(dt.Rows[count]["DependentSN"].ToString()))
                                    cmd.Parameters.AddWithValue("@_DependentSN", "");
                                else
                                    cmd.Parameters.AddWithValue("@_DependentSN", dt.Rows[count]["DependentSN"].ToString());


                                // An empty ModifiedDate is sent as a DateTime for the current
                                // time. A filled one is re-formatted and sent as month-first text,
                                // so the two cases reach the procedure with different parameter
                                // types.
                                if (string.IsNullOrEmpty(dt.Rows[count]["ModifiedDate"].ToString()))
                                    cmd.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                else
                                cmd.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(dt.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));


                                // PatchResult defaults to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["PatchResult"].ToString()))
                                    cmd.Parameters.AddWithValue("@_PatchResult", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_PatchResult", dt.Rows[count]["PatchResult"].ToString());

                                // LPathID is passed here as text, and it is parsed again below to
                                // decide FileIndex.
                                if (string.IsNullOrEmpty(dt.Rows[count]["LPathID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_LPathID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_LPathID", dt.Rows[count]["LPathID"].ToString());

                                // PartialPurge defaults to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["PartialPurge"].ToString()))
                                    cmd.Parameters.AddWithValue("@_PartialPurge", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_PartialPurge", dt.Rows[count]["PartialPurge"].ToString());

                                // ProcessStage gets "4" when empty in this path. The query path
                                // passes an empty value as it is.
                                if (string.IsNullOrEmpty(dt.Rows[count]["ProcessStage"].ToString()))
                                    cmd.Parameters.AddWithValue("@_ProcessStage", "4");
                                else
                                    cmd.Parameters.AddWithValue("@_ProcessStage", dt.Rows[count]["ProcessStage"].ToString());

                                // FileIndex is derived from the directory part of FileName. Rows
                                // with a positive LPathID get 0. A root directory of three
                                // characters such as "C:\" gets 2. Any other directory gets its
                                // length, so "C:\Data\Logs" gives 12. Any exception, such as a bad
                                // path or a non-numeric LPathID, gives 0.
                                arrRecord = 0;
                                // This try covers only the FileIndex steps, so a failure here
                                // never stops the insert.
                                try
                                {
                                    // Create a new FileInfo object. 
                                    FileInfo fi = new FileInfo(dt.Rows[count]["FileName"].ToString());
                                    // FileInfo resolves a relative name against the process's
                                    // current directory, so DirectoryName is a full path. An empty
                                    // name throws and lands in the catch below, which sends
                                    // FileIndex 0.
                                    string folderPath = fi.DirectoryName;

                                    if (dt.Rows[count]["LPathID"].ToString() == "")
                                    {
                                        arrRecord = 0;
                                    }
                                    else
                                        if (Convert.ToInt32(dt.Rows[count]["LPathID"].ToString()) > 0)
                                    {
                                        // Convert.ToInt32 throws on text such as "12a" or on a
                                        // value beyond the Int32 range. The catch below then sends
                                        // FileIndex 0.
                                        arrRecord = Convert.ToInt32(dt.Rows[count]["LPathID"].ToString());
                                    }
                                    else
                                    {
                                        arrRecord = 0;
                                    }

                                    if (arrRecord > 0)
                                    {
                                        // A row with a positive LPathID, for example 57, gets
                                        // FileIndex 0 whatever its directory is.
                                        cmd.Parameters.AddWithValue("@_FileIndex", "0");
                                    }
                                    else
                                    {
                                        // Only the three-character root case is special. A
                                        // directory such as "C:\A" of four characters gives 4.
                                        if (folderPath.Trim().Length == 3)
                                        {
                                            // A drive root such as "D:\" has three characters and
                                            // gets 2 instead of its length 3.
                                            cmd.Parameters.AddWithValue("@_FileIndex", "2");
                                        }
                                        else
                                        {
                                            // The length here is taken from the untrimmed
                                            // directory, while the query path trims first.
                                            cmd.Parameters.AddWithValue("@_FileIndex", folderPath.Length.ToString());
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // A null DirectoryName, as for a name that is itself a drive
                                    // root, also ends here when LPathID is not positive, because
                                    // Trim is called on it.
                                    arrRecord = 0;
                                    cmd.Parameters.AddWithValue("@_FileIndex", "0");
                                }

                                // An empty strVersion is replaced by a fixed version string in the
                                // procedure path. The query path passes strVersion unchanged.
                                if (string.IsNullOrEmpty(strVersion))
                                    cmd.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                else
                                    cmd.Parameters.AddWithValue("@_FileVersion", strVersion);

                                // Convert.ToBoolean accepts only True or False, in any letter
                                // case. A Split value of "1" throws, and the handler logs it
                                // without inserting.
                                if (string.IsNullOrEmpty(dt.Rows[count]["Split"].ToString()))
                                    cmd.Parameters.AddWithValue("@_Split", "0");
                                else
                                cmd.Parameters.AddWithValue("@_Split", Convert.ToBoolean(dt.Rows[count]["Split"].ToString()));

                                // BitBackupModule defaults to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["BitBackupModule"].ToString()))
                                    cmd.Parameters.AddWithValue("@_BitBackupModule", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_BitBackupModule", dt.Rows[count]["BitBackupModule"].ToString());

                                // SplitCount is sent as a number here, unlike most fields in this
                                // path. Non-numeric text throws and abandons the insert.
                                if (dt.Rows[count]["SplitCount"].ToString() == "")
                                    cmd.Parameters.AddWithValue("@_SplitCount", 0);
                                else
                                    cmd.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(dt.Rows[count]["SplitCount"].ToString()));

                                // This fixed default applies only in the procedure path. The query
                                // path sends an empty string for an empty CloudBackupLocation.
                                if (string.IsNullOrEmpty(dt.Rows[count]["CloudBackupLocation"].ToString()))
                                    cmd.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                else
                                    cmd.Parameters.AddWithValue("@_CloudBackupLocation", dt.Rows[count]["CloudBackupLocation"].ToString());

                                // The storage ids S3ID, ODID, GDID and DBXID each default to "0"
                                // when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["S3ID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_S3ID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_S3ID", dt.Rows[count]["S3ID"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["ODID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_ODID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_ODID", dt.Rows[count]["ODID"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["GDID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_GDID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_GDID", dt.Rows[count]["GDID"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["DBXID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_DBXID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_DBXID", dt.Rows[count]["DBXID"].ToString());

                                // OneDriveFileID and GoogleDriveFileID default to empty text.
                                if (string.IsNullOrEmpty(dt.Rows[count]["OneDriveFileID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_OneDriveFileID", "");
                                else
                                    cmd.Parameters.AddWithValue("@_OneDriveFileID", dt.Rows[count]["OneDriveFileID"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["GoogleDriveFileID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                else
                                    cmd.Parameters.AddWithValue("@_GoogleDriveFileID", dt.Rows[count]["GoogleDriveFileID"].ToString());

                                // BBCatID goes to the procedure as text, and it is also parsed as
                                // Int64 below for the block-backup steps.
                                if (string.IsNullOrEmpty(dt.Rows[count]["BBCatID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_BBCatID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_BBCatID", dt.Rows[count]["BBCatID"].ToString());

                                if (string.IsNullOrEmpty(dt.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_OneDriveDownloadFileID", "");
                                else
                                    cmd.Parameters.AddWithValue("@_OneDriveDownloadFileID", dt.Rows[count]["OneDriveDownloadFileID"].ToString());

                                // HyperVCatID defaults to "0" when empty.
                                if (string.IsNullOrEmpty(dt.Rows[count]["HyperVCatID"].ToString()))
                                    cmd.Parameters.AddWithValue("@_HyperVCatID", "0");
                                else
                                    cmd.Parameters.AddWithValue("@_HyperVCatID", dt.Rows[count]["HyperVCatID"].ToString());

                                #region Do **1
                                // The block-backup state is per call. These fields are cleared
                                // before the lookup so that values from a previous file never
                                // carry over to this one.
                                BBCatID = 0;
                                TotalChunckCount = 0;
                                TotalChunckTransferCount = 0;
                                BBOrigName = "";
            
                                // A DBNull or empty BBCatID counts as 0, which skips all block-backup work.
                                BBCatID = string.IsNullOrEmpty(dt.Rows[count]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(dt.Rows[count]["BBCatID"]);

                                if (BBCatID > 0)
                                {
                                    // SelectFromBBCatalog runs before the insert and is expected
                                    // to fill TotalChunckCount, TotalChunckTransferCount,
                                    // BBOrigName and BBCatIDStatus, which are used after the
                                    // insert.
                                    SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                }
                                #endregion Do **1

                                // The lock on this serialises the insert with other threads that
                                // use this instance.
                                lock (this)
                                {
                                    // For a stored procedure the count covers the procedure's
                                    // statements. If the procedure sets NOCOUNT ON, the call
                                    // returns -1, which still counts as non-zero below.
                                    iInsertResult = cmd.ExecuteNonQuery();
                                }
                                // The flag is set after the call and before the chunk update. An
                                // exception thrown later in this block therefore still leaves the
                                // method answering true.
                                bInserted = true;

                                // Chunk progress advances only when the insert reported affected
                                // rows. A failed or zero-row insert leaves the block-backup
                                // counters untouched.
                                if (iInsertResult != 0)
                                {
                                    #region Do **2
                                    // BBCatID here is the value parsed from this row, because the
                                    // fields were cleared and reloaded just before the insert.
                                    if (BBCatID > 0)
                                    {
                                        // The counter is raised in memory by one for this chunk
                                        // before it is compared with the total. If 5 of 6 chunks
                                        // were recorded, this file makes 6 of 6.
                                        TotalChunckTransferCount = TotalChunckTransferCount + 1;

                                        // BBCatIDStatus is read as SelectFromBBCatalog left it.
                                        // With any other status only the plain progress update
                                        // runs, even when the last chunk arrives.
                                        if (BBCatIDStatus == 1)
                                        {

                                            // When the last chunk arrives the catalog is updated
                                            // twice. The order is with the second flag set first,
                                            // then with the first flag set, and the order is kept
                                            // as written.
                                            if (TotalChunckCount == TotalChunckTransferCount)
                                            {
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, bAlpha);
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, bAlpha);
                                            }
                                            else
                                            {
                                                // The last chunk has not arrived yet, for example 4
                                                // of 6. Both flags are false, and only the counts
                                                // and names are passed on.
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bAlpha);
                                            }
                                        }
                                        else
                                        {
                                            // The same call as for an unfinished chunk, made
                                            // whatever the counts are.
                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bAlpha);
                                        }
                                    }
                                    #endregion Do **2
                                }

                                // With bSplit set, the new identity from @ID is kept so it can be
                                // stored in catID after the connection closes. A null or
                                // unconvertible value leaves iNewID at 0.
                                if (bSplit)
                                {
                                    try
                                    {
                                        iNewID = Convert.ToInt64(outputIdParam1.Value);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                {
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") - Stored Procedure - Result: " + iInsertResult, 0, 1, 0, "");
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") - Stored Procedure - End", 0, 1, 0, "");
                                }
                                
                                // Dispose is reached only when nothing above threw. On an
                                // exception this call is skipped, and the connection is still
                                // closed below.
                                cmd.Dispose();

                            }
                            catch (Exception ex)
                            {
                                // Only these error messages, matched as lower-case text, are
                                // copied into the session error info. All other errors are just
                                // logged.
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // sTrans_DBError is an instance field, so each matching error
                                    // overwrites the previous one before it is written to session
                                    // info.
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                // Every exception is logged with its message, whether or not it
                                // matched the three texts above.
                                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()) Stored Procedure SQL Ex: " + ex.Message.ToString(), 0, 0, 0, "");

                            }
                            finally
                            {
                            }
                        }
                        else
                        {
                            // The column list and the VALUES list must stay in the same order.
                            // PatchName and Plugin are added to both lists only when non-empty,
                            // and the parameters below follow the same conditions.
                            query = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                            

                            // An empty PatchName leaves both the column and its parameter out, so
                            // the column's database default applies.
                            if (string.IsNullOrEmpty(dt.Rows[count]["PatchName"].ToString()))
                            {
                            }
                            else
                            {
                                // The trailing comma and space let the next fixed part be appended
                                // directly.
                                query = query + "[PatchName], ";
                            }

                            // FullPFolder is always in the column list, even when its value is
                            // empty.
                            query = query +  "[FullPFolder], ";

                            // bAlpha is set here from the same Plugin test used by the procedure
                            // path.
                            if (string.IsNullOrEmpty(dt.Rows[count]["Plugin"].ToString()))
                            {
                            }
                            else
                            {
                                // bAlpha is set while the query text is built, before any
                                // parameter is added, so it holds even if a later conversion
                                // throws.
                                bAlpha = true;
                                query = query +  "[Plugin], ";
                            }

                            // This fixed tail must match the VALUES tail below placeholder for
                            // placeholder. Adding a column means changing both strings and adding
                            // a parameter.
                            query = query + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID], [HyperVCatID])";
                            // Each placeholder is named after its column without the brackets,
                            // which is how the parameters below are matched.
                            query = query +  " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                            if (string.IsNullOrEmpty(dt.Rows[count]["PatchName"].ToString()))
                            {
                            }
                            else
                            {
                                // Added under the same condition as the PatchName column above.
                                query = query + "@PatchName, ";
                            }

                            // FullPFolder's placeholder is always present, matching its column.
                            query = query + "@FullPFolder, ";

                            if (string.IsNullOrEmpty(dt.Rows[count]["Plugin"].ToString()))
                            {
                            }
                            else
                            {
                                // Added under the same condition as the Plugin column above.
                                query = query +  "@Plugin, ";
                            }

                            // In split mode SCOPE_IDENTITY is appended so that ExecuteScalar
                            // returns the new row id from the same batch.
                            if (bSplit)
                                query = query +  "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID);SELECT SCOPE_IDENTITY();";
                            else
                                query = query + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID)";

                            // The logged text holds only placeholder names, not the row's values.
                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> query : " + query, 0, 1, 0, "");
                            }

                            if (strNpLog == "MST")
                            {
                                // In MST mode the query text goes to that file's own log.
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> query : " + query, 0, 1, intFileID, sTrfrSubFolder);
                            }

                            // The using disposes this command on exit, so the explicit Dispose
                            // below is a second call that has no further effect.
                            using (var cmd = new SqlCommand(query, con))
                            {
                                // Any exception from here on, including a bad conversion of a
                                // single column, skips the insert and lands in the handler at the
                                // end of this block.
                                try
                                {
                                     // DateStamp has no empty default in this path. An empty or
                                     // unparseable value throws, and the catch below logs it
                                     // without inserting.
                                     cmd.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(dt.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                     // An empty SetNameID becomes the integer 0. Any other value
                                     // must parse as Int32, or the insert is abandoned.
                                     if (dt.Rows[count]["SetNameID"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@SetNameID", 0);
                                     }
                                     else
                                     {
                                         cmd.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(dt.Rows[count]["SetNameID"].ToString()));
                                     }
                                     
                                     // Extension is sent unchanged here, empty text included, and
                                     // BBExtension keeps the same text for the block-backup
                                     // updates.
                                     cmd.Parameters.AddWithValue("@Extension", dt.Rows[count]["Extension"].ToString());
                                     BBExtension = dt.Rows[count]["Extension"].ToString();

                                     // For BMR rows, File uses the two-character store name rule
                                     // with an upper-case ":.VHD" suffix, as in the procedure
                                     // path.
                                     if (isBMR)
                                     {
                                         // As in the procedure path, a store name shorter than two
                                         // characters throws here and the insert is abandoned.
                                         string str = dt.Rows[count]["StoreName"].ToString();
                                         str = str.Substring(0, 2); // first two characters of the store name
                                         if (str.Contains("_"))
                                         {
                                             str = str.Replace("_", ":.VHD");
                                         }
                                         cmd.Parameters.AddWithValue("@File", str);
                                     }
                                     else
                                     {
                                         // Non-BMR rows pass the File column unchanged, empty text
                                         // included.
                                         cmd.Parameters.AddWithValue("@File", dt.Rows[count]["File"].ToString());
                                         if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                         {
                                             WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> File : " + dt.Rows[count]["File"].ToString(), 0, 1, 0, "");
                                         }
                                         if (strNpLog == "MST")
                                         {
                                             // The try around this MST write keeps a logging
                                             // failure from stopping the insert.
                                             try { WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> dt-File : " + dt.Rows[count]["File"].ToString(), 0, 1, intFileID, sTrfrSubFolder); }
                                             catch { }
                                         }
                                     }

                                     // Restore is sent as the integer 0.
                                     cmd.Parameters.AddWithValue("@Restore", 0);
                                     if (dt.Rows[count]["Status"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@Status", 0);
                                     }
                                     else
                                     {
                                         // A non-empty Status must parse as Int32.
                                         cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(dt.Rows[count]["Status"].ToString()));
                                     }
                                     
                                     // Attributes is sent unchanged, empty text included.
                                     cmd.Parameters.AddWithValue("@Attributes", dt.Rows[count]["Attributes"].ToString());

                                     // The Exchange test comes before the BMR test here, so an
                                     // Exchange row never gets the BMR file name in this path.
                                     if (!string.IsNullOrEmpty(dt.Rows[count]["Plugin"].ToString()) && dt.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                     {
                                         if (!string.IsNullOrEmpty(dt.Rows[count]["ExchFileName"].ToString()))
                                         {
                                             cmd.Parameters.AddWithValue("@Filename", dt.Rows[count]["ExchFileName"].ToString());
                                         }
                                         else
                                         {
                                             // An Exchange row without ExchFileName falls back to
                                             // its Filename.
                                             cmd.Parameters.AddWithValue("@Filename", dt.Rows[count]["Filename"].ToString());
                                         }
                                         
                                     }
                                     else
                                     {

                                         // The BMR rule is checked only for rows that are not
                                         // Exchange rows.
                                         if (isBMR)
                                         {
                                             string str = dt.Rows[count]["StoreName"].ToString();
                                             str = str.Substring(0, 2); // first two characters of the store name
                                             if (str.Contains("_"))
                                             {
                                                 str = str.Replace("_", ":.vhd");
                                             }
                                             cmd.Parameters.AddWithValue("@Filename", str);
                                         }
                                         else
                                         {
                                             cmd.Parameters.AddWithValue("@Filename", dt.Rows[count]["Filename"].ToString());
                                         } 
                                     }

                                     
                                     // An empty StoreMethod becomes the integer 0. Otherwise the
                                     // value must parse as Int32.
                                     if (dt.Rows[count]["StoreMethod"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@StoreMethod", 0);
                                     }
                                     else
                                     {
                                         cmd.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(dt.Rows[count]["StoreMethod"].ToString()));
                                     }
                                     
                                     // StoreName is sent unchanged, and an empty one is not
                                     // replaced.
                                     cmd.Parameters.AddWithValue("@StoreName", dt.Rows[count]["StoreName"].ToString());
                                     if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                     {
                                         WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> StoreName : " + dt.Rows[count]["StoreName"].ToString(), 0, 1, 0, "");
                                     }
                                     if (strNpLog == "MST")
                                     {
                                         try { WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") --> dt-StoreName : " + dt.Rows[count]["StoreName"].ToString(), 0, 1, intFileID, sTrfrSubFolder); }
                                         catch { }
                                     }

                                     // Sizes are converted to Int64 so that files over 2 GB fit. A
                                     // non-numeric size throws and aborts the insert.
                                     if (dt.Rows[count]["OrigSize"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@OrigSize", 0);
                                     }
                                     else
                                     {
                                         // A 5 GB size such as "5368709120" parses here as Int64.
                                         // It would overflow Int32.
                                         cmd.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(dt.Rows[count]["OrigSize"].ToString()));
                                     }


                                     if (dt.Rows[count]["PrepSize"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@PrepSize", 0);
                                     }
                                     else
                                     {
                                         // PrepSize was compared as text with sPrepSize only for
                                         // the caller's row. Here it must also parse as Int64.
                                         cmd.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(dt.Rows[count]["PrepSize"].ToString()));
                                     }

                                     // PrepResult and TrfResult become the integer 0 when empty
                                     // and must parse as Int32 otherwise.
                                     if (dt.Rows[count]["PrepResult"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@PrepResult", 0);
                                     }
                                     else
                                     {
                                         cmd.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(dt.Rows[count]["PrepResult"].ToString()));
                                     }
                                     
                                     if (dt.Rows[count]["TrfResult"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@TrfResult", 0);
                                     }
                                     else
                                     {
                                         cmd.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(dt.Rows[count]["TrfResult"].ToString()));
                                     }

                                     if (dt.Rows[count]["EncryptMethod"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@EncryptMethod", 0);
                                     }
                                     else
                                     {
                                         // A non-empty EncryptMethod must parse as Int32.
                                         cmd.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(dt.Rows[count]["EncryptMethod"].ToString()));
                                     }
                                     
                                     cmd.Parameters.AddWithValue("@SubFolder", dt.Rows[count]["SubFolder"].ToString());
                                     
                                     if (dt.Rows[count]["Patch"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@Patch", 0);
                                     }
                                     else
                                     {
                                         // A non-empty Patch must parse as Int32.
                                         cmd.Parameters.AddWithValue("@Patch", Convert.ToInt32(dt.Rows[count]["Patch"].ToString()));
                                     }
                                     
                                     if (string.IsNullOrEmpty(dt.Rows[count]["PatchName"].ToString()))
                                     {
                                     }
                                     else
                                     {
                                         // The same empty test decides the column, the placeholder
                                         // and this parameter. If a placeholder were present
                                         // without its parameter, SQL Server would reject the
                                         // batch.
                                         cmd.Parameters.AddWithValue("@PatchName", dt.Rows[count]["PatchName"].ToString());
                                     }
                                     
                                     // FullPFolder is sent unchanged, empty text included.
                                     cmd.Parameters.AddWithValue("@FullPFolder", dt.Rows[count]["FullPFolder"].ToString());
                                     
                                     if (string.IsNullOrEmpty(dt.Rows[count]["Plugin"].ToString()))
                                     {
                                     }
                                     else
                                     {
                                         // Plugin's parameter follows the same empty test as its
                                         // column and placeholder.
                                         cmd.Parameters.AddWithValue("@Plugin", dt.Rows[count]["Plugin"].ToString());
                                     }

                                     // BackupLocation, DependentFolder and DependentSN pass empty
                                     // text unchanged here. The procedure path gives
                                     // BackupLocation a default instead.
                                     cmd.Parameters.AddWithValue("@BackupLocation", dt.Rows[count]["BackupLocation"].ToString());
                                     cmd.Parameters.AddWithValue("@DependentFolder", dt.Rows[count]["DependentFolder"].ToString());
                                     cmd.Parameters.AddWithValue("@DependentSN", dt.Rows[count]["DependentSN"].ToString());
                                     // ModifiedDate must be parseable here. The procedure path
                                     // falls back to the current time instead.
                                     cmd.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(dt.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                     
                                     if (dt.Rows[count]["PatchResult"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@PatchResult", 0);
                                     }
                                     else
                                     {
                                         // A non-empty PatchResult must parse as Int32.
                                         cmd.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(dt.Rows[count]["PatchResult"].ToString()));
                                     }
                                     

                                     if (dt.Rows[count]["LPathID"].ToString() == "")
                                     {
                                         cmd.Parameters.AddWithValue("@LPathID", 0);
                                     }
                                     else
                                     {
                                         // LPathID is parsed as Int32 here, before the separate
                                         // parse for FileIndex. A non-numeric LPathID therefore
                                         // fails the insert at this line.
                                         cmd.Parameters.AddWithValue("@LPathID", Convert.ToInt32(dt.Rows[count]["LPathID"].ToString()));
                                     }
                                     
                                     
                                     // PartialPurge and ProcessStage go in as text, empty
                                     // included, without the defaults the procedure path uses.
                                     cmd.Parameters.AddWithValue("@PartialPurge", dt.Rows[count]["PartialPurge"].ToString());

                                     cmd.Parameters.AddWithValue("@ProcessStage", dt.Rows[count]["ProcessStage"].ToString());

                                     // arrRecord is reset so the LPathID rule below starts from 0.
                                     arrRecord = 0;

                                    // Create a new FileInfo object. An empty FileName or one
                                    // with no directory gives FileIndex 0, as in the procedure
                                    // path, and the row is still inserted.
                                    string folderPath = null;
                                    // FileInfo throws for an empty name, which leaves folderPath
                                    // null. A name that is itself a drive root also gives null,
                                    // because it has no parent directory.
                                    try { folderPath = new FileInfo(dt.Rows[count]["FileName"].ToString()).DirectoryName; }
                                    catch (Exception) { }

                                    try
                                    {
                                        // Only a positive LPathID counts. A value of 0 or a
                                        // negative value leads to the directory rule below.
                                        if (dt.Rows[count]["LPathID"].ToString() == "")
                                        {
                                            arrRecord = 0;
                                        }
                                        else
                                            if (Convert.ToInt32(dt.Rows[count]["LPathID"].ToString()) > 0)
                                        {
                                            arrRecord = Convert.ToInt32(dt.Rows[count]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            arrRecord = 0;
                                        }
                                    }
                                     catch (Exception ex) 
                                     { 
                                         // A parse failure is logged and treated as no LPathID.
                                         WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ")(LPathID)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                         arrRecord = 0;
                                     }
                    
                                    // Checking for null before Trim keeps a missing directory from
                                    // throwing. In the procedure path the same case throws inside
                                    // its try and also ends as 0.
                                    if (arrRecord > 0 || folderPath == null)
                                    {
                                        cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                    }
                                    else
                                    {
                                        // As in the procedure path, a three-character root such as
                                        // "C:\" gives 2.
                                        if (folderPath.Trim().Length == 3)
                                        {
                                            cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                        }
                                        else
                                        {
                                            // Unlike the procedure path, the length is taken after
                                            // Trim. The two paths agree only when the directory
                                            // has no surrounding spaces.
                                            cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(folderPath.Trim().Length.ToString()));
                                        }
                                    }

                                    // strVersion is sent unchanged, empty text included.
                                    cmd.Parameters.AddWithValue("@FileVersion", strVersion);
                                    if (string.IsNullOrEmpty(dt.Rows[count]["Split"].ToString()))
                                        cmd.Parameters.AddWithValue("@Split", "0");
                                    else
                                    {
                                        // Convert.ToBoolean accepts only True or False here too.
                                        // Any other text abandons the insert.
                                        cmd.Parameters.AddWithValue("@Split", Convert.ToBoolean(dt.Rows[count]["Split"].ToString()));
                                    }


                                    if (dt.Rows[count]["BitBackupModule"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@BitBackupModule", 0);
                                    }
                                    else
                                    {
                                        // A non-empty BitBackupModule must parse as Int32.
                                        cmd.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(dt.Rows[count]["BitBackupModule"].ToString()));
                                    }

                                    // SplitCount is handled as in the procedure path: 0 when
                                    // empty, and Int32 otherwise.
                                    if (dt.Rows[count]["SplitCount"].ToString() == "")
                                        cmd.Parameters.AddWithValue("@SplitCount", 0);
                                    else
                                        cmd.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(dt.Rows[count]["SplitCount"].ToString()));

                                    // CloudBackupLocation is sent unchanged, so an empty value
                                    // stays empty in this path.
                                    cmd.Parameters.AddWithValue("@CloudBackupLocation", dt.Rows[count]["CloudBackupLocation"].ToString());

                                    if (dt.Rows[count]["S3ID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@S3ID", 0);
                                    }
                                    else
                                    {
                                        // S3ID, ODID, GDID and DBXID each become 0 when empty, and
                                        // each must parse as Int32 when present.
                                        cmd.Parameters.AddWithValue("@S3ID", Convert.ToInt32(dt.Rows[count]["S3ID"].ToString()));
                                    }

                                    if (dt.Rows[count]["ODID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@ODID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@ODID", Convert.ToInt32(dt.Rows[count]["ODID"].ToString()));
                                    }

                                    if (dt.Rows[count]["GDID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@GDID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@GDID", Convert.ToInt32(dt.Rows[count]["GDID"].ToString()));
                                    }

                                    if (dt.Rows[count]["DBXID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@DBXID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@DBXID", Convert.ToInt32(dt.Rows[count]["DBXID"].ToString()));
                                    }

                                    // OneDriveFileID and GoogleDriveFileID are sent unchanged,
                                    // empty text included.
                                    cmd.Parameters.AddWithValue("@OneDriveFileID", dt.Rows[count]["OneDriveFileID"].ToString());
                                    cmd.Parameters.AddWithValue("@GoogleDriveFileID", dt.Rows[count]["GoogleDriveFileID"].ToString());
                                    
                                    if (string.IsNullOrEmpty(dt.Rows[count]["BBCatID"].ToString()))
                                    {
                                        // BBCatID is sent as the text "0" or as the row's own
                                        // text.
                                        cmd.Parameters.AddWithValue("@BBCatID", "0");
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@BBCatID", dt.Rows[count]["BBCatID"].ToString());
                                    }
                                    
                                    if (string.IsNullOrEmpty(dt.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                    {
                                        cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", dt.Rows[count]["OneDriveDownloadFileID"].ToString());
                                    }
                                    
                                    if (string.IsNullOrEmpty(dt.Rows[count]["HyperVCatID"].ToString()))
                                    {
                                        cmd.Parameters.AddWithValue("@HyperVCatID", "0");
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@HyperVCatID", dt.Rows[count]["HyperVCatID"].ToString());
                                    }

                                    #region Do **1
                                    // This is the same reset and lookup as in the procedure path,
                                    // done after all parameters are set and before the execute.
                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";
                                    // Convert.ToInt64 works on the raw cell here. A numeric column
                                    // value converts directly, and a string value must parse.
                                    BBCatID = string.IsNullOrEmpty(dt.Rows[count]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(dt.Rows[count]["BBCatID"]);

                                    if (BBCatID > 0)
                                    {
                                        // SelectFromBBCatalog receives the connection string, not
                                        // the open connection, and it runs before the lock is
                                        // taken.
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }
                                    #endregion Do **1

                                    // In split mode ExecuteScalar is used, and iResult is 1 when
                                    // an identity came back, so the chunk-progress update runs
                                    // for split inserts too.
                                    int iResult = 0;
                                    // This lock covers both the execute and the block-backup
                                    // updates. In the procedure path only the execute is locked.
                                    lock (this)
                                    {
                                        // The timeout is set inside the lock. Time spent waiting
                                        // for the lock does not count toward it.
                                        cmd.CommandTimeout = intCommandTimeOut;
                                        if (bSplit)
                                        {
                                            // ExecuteScalar returns the first column of the first
                                            // result set, here the SCOPE_IDENTITY value, and
                                            // Convert.ToInt64 turns it into a long. A DBNull
                                            // result throws and is handled below.
                                            iNewID = Convert.ToInt64(cmd.ExecuteScalar());
                                            // An identity of 0 is treated as no insert, so the
                                            // chunk update is skipped for it.
                                            iResult = iNewID != 0 ? 1 : 0;
                                        }
                                        else
                                            iResult = cmd.ExecuteNonQuery();
                                        // As in the procedure path, this flag is set before the
                                        // chunk update.
                                        bInserted = true;

                                        // The block-backup update runs while the lock is held, so
                                        // the catalog updates for this chunk cannot interleave
                                        // with another insert on this instance.
                                        if (iResult != 0)
                                        {
                                            #region Do **2
                                            if (BBCatID > 0)
                                            {                                            
                                                // The count is raised in memory before the
                                                // comparison, as in the procedure path.
                                                TotalChunckTransferCount = TotalChunckTransferCount + 1;

                                                if (BBCatIDStatus == 1)
                                                {

                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        // The last-chunk pair runs in the same order as in
                                                        // the procedure path.
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, bAlpha);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, bAlpha);
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bAlpha);
                                                    }
                                                }
                                                else
                                                {
                                                    // With a status other than 1, only the plain
                                                    // progress update runs.
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bAlpha);
                                                }
                                            }
                                            #endregion Do **2
                                        }
                                    }
                                    // Reached only when nothing above threw. The using disposes
                                    // the command on either outcome.
                                    cmd.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    // The same three message texts are copied to session info, and
                                    // all errors are logged below.
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    // These three log lines record the error message, the masked
                                    // connection string and the query text, which holds
                                    // placeholders only.
                                    WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : " + MaskConnectionStringForLog(sTransConnectionString), 0, 1, 0, "");
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + query, 0, 1, 0, "");

                                }
                            }
                        }

                        // The connection is closed explicitly inside the using block, and close
                        // errors are only logged, so an insert that was already recorded still
                        // reports success.
                        try
                        {
                            // Close ends the session, and with connection pooling on it returns
                            // the connection to the pool. The enclosing using calls Dispose again
                            // on exit, which has no further effect.
                            con.Close();
                            con.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // Close errors are sorted into session info by the same three message
                            // texts.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(con.Close)). Exx -- " + ex.Message.ToString(), 0, 1, 0, "");
                        }

                        try
                        {
                            // catID is set only in split mode. Callers that read it after a
                            // non-split insert see its previous value.
                            if (bSplit)
                            {
                                // In split mode catID is overwritten even when no identity came
                                // back, which leaves 0 in it.
                                catID = iNewID;
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // The stopwatch stops here only in the modes that started it.
                        if ((strNpLog == "True" || strNpLog == "DB")  || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            // Elapsed is a TimeSpan and is passed to the formatter unchanged.
                            string elapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => swTransDB : " + elapsedTime, 0, 0, 0, "");
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => End.", 0, 0, 0, "");
                            WriteLogFile(" ", 0, 0, 0, "");
                        }

                        // Once a row was found, true comes back only when the insert ran without an
                        // exception. An insert that failed and was logged by the inner handlers
                        // answers false, as do a failed pre-check, an empty table and an exception
                        // thrown outside those handlers.
                        return bInserted;
                    }

                    // This point is reached only when dt has no rows. The connection was never
                    // opened and nothing was inserted.
                    if ((strNpLog == "True" || strNpLog == "DB") || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string elapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => swTransDB : " + elapsedTime, 0, 0, 0, "");
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");

                    }

                    // An empty table answers false, the same answer as a rejected row.
                    return false;
                }
            }
            catch (Exception ex)
            {
                // This outer handler catches failures outside the inner handlers, such as
                // con.Open. It reports the same three message kinds to session info and returns
                // false.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    // The error text is kept in the shared field and then written to session info.
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                // Like the inner handlers, this one logs the message, the masked connection string
                // and any query text built so far.
                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : " + MaskConnectionStringForLog(sTransConnectionString), 0, 1, 0, "");
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + query, 0, 1, 0, "");

                // The stopwatch is stopped in these modes so that the time up to the failure is
                // still logged.
                if ((strNpLog == "True" || strNpLog == "DB") || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string elapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => swTransDB : " + elapsedTime, 0, 0, 0, "");
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID.ToString() + ") => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");

                }

                // The caller sees false here, the same answer as for a rejected row or an empty
                // table.
                return false;
            }
        }
    }
}
