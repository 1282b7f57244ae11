/*
 * Copies the catalog records of one batch set from a temporary store into the Catalog table of a
 * SQL Server database, one row at a time, and deletes each temp record once its row is inserted.
 * InsertPrimaryCatalogforTransBatch_SQL reads the temp rows and opens the shared connection for
 * each row. It inserts the row either through the Catalog_Insert_SP stored procedure or through a
 * parameterized INSERT built for that row, as IsSPInsert selects. Rows with a positive BBCatID
 * also update chunk-transfer state through SelectFromBBCatalog and UpdateToBBCatalog, using class
 * fields that are reset for each row. When bSplit is set, the new catalog id is captured and left
 * in catID, and RedactConnectionString masks passwords before connection strings are logged.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Returns the connection string with the values of the Password, Pwd and Jet
        /// OLEDB:Database Password keys replaced by asterisks, so that it can be written to the
        /// log. The string is parsed into key/value pairs and then rebuilt from them by the
        /// builder, so its formatting can differ from the input while the settings stay the same.
        /// Any parse failure yields an empty string instead of the input.
        /// </summary>
        private static string RedactConnectionString(string sConnString)
        {
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                // A null input is treated as an empty connection string, which parses to no keys
                // and comes back empty. A string that isn't valid key=value syntax makes this
                // setter throw, and the catch turns that into an empty result.
                builder.ConnectionString = sConnString ?? "";
                // DbConnectionStringBuilder looks up keys without regard to case, so spellings
                // such as pwd or PASSWORD are masked as well. Keys not in this list are returned
                // unchanged.
                foreach (string key in new string[] { "Password", "Pwd", "Jet OLEDB:Database Password" })
                {
                    // The ContainsKey check means a masked key is written only where the key
                    // already exists. Assigning through the indexer on its own would add a masked
                    // password entry to strings that had none.
                    if (builder.ContainsKey(key))
                        builder[key] = "*****";
                }
                return builder.ConnectionString;
            }
            catch
            {
                // On failure the method returns an empty string, never the input, so a string the
                // builder can't parse never reaches the log unmasked through this method.
                return "";
            }
        }

        /// <summary>
        /// Inserts every temp catalog row of set intSetID, read through sBatchConnString, into the
        /// Catalog table reached by sTransConnectionString. Returns true whenever the temp table
        /// had at least one row and the loop reached its end, even if single rows failed; those
        /// rows are logged and stay in the temp store. Returns false when there were no rows, or
        /// when an exception escapes the per-row handlers, for example from con.Open or from
        /// converting the row ID for deletion. Such an exception also ends the loop early.
        /// </summary>
        private bool InsertPrimaryCatalogforTransBatch_SQL(string sBatchConnString, int intSetID, string sTransConnectionString)
        {
            // Holds the rows-affected count on the stored-procedure path; the inline INSERT path
            // keeps its own count in res2.
            long res;

            // Holds the id of the most recently inserted row when bSplit is set. It is declared
            // outside the loop, so if a later row fails before its id is read, the earlier row's
            // id remains and is what catID receives.
            long lastID = 0;
            // A fresh output parameter object is created for each row's stored-procedure command.
            // When bSplit is set, its Value is read back after execution as the new catalog id.
            SqlParameter param = new SqlParameter();

            // Becomes true as soon as any row has a non-empty Plugin value and is not cleared
            // inside this method. Every later row in the same call therefore also passes true to
            // UpdateToBBCatalog.
            bool bWindowsAPlugin = false;

            // In the DB and DB-Trans log modes the method times itself with swTransDB. Each of the
            // three exits stops the timer and logs the elapsed time: the end of the row loop, the
            // empty-table branch and the outer catch.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_SQL() => Begin.", 0, 0);
                swTransDB.Start();
            }
            // In the True and Trans modes the method logs its entry and both connection strings,
            // each passed through RedactConnectionString first.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_SQL().", 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> sBatchConnString : " + RedactConnectionString(sBatchConnString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> sTransConnectionString : " + RedactConnectionString(sTransConnectionString), 0, 1);
            }

            try
            {
                // One SqlConnection object serves every row, but it is opened at the start of each
                // row and closed at the end of it. With SqlClient's default pooling, each Open
                // normally takes a pooled physical connection. The using block disposes the
                // connection on every exit, including both returns and the outer catch.
                using (SqlConnection con = new SqlConnection(sTransConnectionString))
                {
                    // The empty table created here is replaced by whichever reader runs below. A
                    // reader that returns null leads to the no-rows branch.
                    DataTable dtCatTemp = new DataTable();
                    // IsSQLTempDatabase picks where the temp rows come from. Both readers take the
                    // same batch connection string and set id. The rest of the method reads the
                    // same column names from either result, so both readers must supply those
                    // columns.
                    if (IsSQLTempDatabase)
                    {
                        dtCatTemp = GetCatalogTempRecordsforBatch_TempSQL(sBatchConnString, intSetID);
                    }
                    else
                    {
                        dtCatTemp = GetCatalogTempRecordsforBatch(sBatchConnString, intSetID);
                    }
                    // Holds the INSERT text built for the current row on the inline path. It is
                    // declared outside the loop so that the catch there can log the statement that
                    // failed.
                    string strQuery = "";

                    // A null or empty result skips all work and returns false, the same value the
                    // outer catch returns after an error.
                    if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                    {
                        // Rows are processed in the order the reader returned them, each with its
                        // own open, insert, close and temp delete. The temp deletes work through
                        // the batch connection string and never touch this in-memory table, so
                        // indexing dtCatTemp.Rows by i stays stable for the whole loop.
                        for (int i = 0; i < dtCatTemp.Rows.Count; i++)
                        {
                            // This Open pairs with the Close after the insert branches. If Open
                            // throws, the exception reaches the outer catch and the method returns
                            // false without trying the remaining rows.
                            con.Open();
                            // Records whether this row's insert reported success. The temp record
                            // is deleted only when this is true, so a row whose insert failed
                            // before execution stays in the temp store.
                            bool rowInserted = false;
                            // IsSPInsert chooses between two paths. The stored procedure path
                            // fills defaults for most empty columns and sends most values as
                            // strings. The inline INSERT path converts numeric columns strictly
                            // and leaves PatchName and Plugin out of the statement when they are
                            // empty.
                            if (IsSPInsert)
                            {
                                // Any exception while this row's procedure call is built or run is
                                // caught below and logged, and the loop then goes on to the next
                                // row.
                                try
                                {
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - Start", 3, 1);
                                    // The procedure is resolved by name in the database of
                                    // sTransConnectionString. Every parameter name below starts
                                    // with @_ and must match the procedure's own parameter list.
                                    SqlCommand command = new SqlCommand("Catalog_Insert_SP", con);
                                    command.CommandType = CommandType.StoredProcedure;
                                    command.CommandTimeout = intCommandTimeOut;

                                    // A fresh output parameter is added for each row. Its Value is
                                    // read after execution only when bSplit is set, and then it
                                    // supplies the new catalog id.
                                    param = new SqlParameter();
                                    param.ParameterName = "@ID";
                                    param.Size = 8;
                                    param.Direction = ParameterDirection.Output;
                                    command.Parameters.Add(param);

                                    // An empty DateStamp defaults to the current time. Formatting
                                    // it with the invariant MM/dd/yyyy h:mm:ss tt pattern and
                                    // parsing it back keeps only whole seconds, and the result is
                                    // sent as a DateTime. A non-empty value is parsed with the
                                    // current culture and sent as a string in the same pattern. In
                                    // that string the slash and the AM/PM marker follow the
                                    // current culture. An unparsable value throws, and the row is
                                    // kept.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["DateStamp"].ToString()))
                                        command.Parameters.AddWithValue("@_DateStamp", DateTime.ParseExact(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), "MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                                    else
                                        command.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(dtCatTemp.Rows[i]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                    // Most columns below follow one rule. An empty value,
                                    // including DBNull because its ToString is empty, is replaced
                                    // by a fixed default; anything else is sent as its string form
                                    // for the procedure to convert. Here the default is 0.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["SetNameID"].ToString()))
                                        command.Parameters.AddWithValue("@_SetNameID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_SetNameID", dtCatTemp.Rows[i]["SetNameID"].ToString());

                                    // An empty Extension is sent as 001, but BBExtension below
                                    // takes the raw column value. BBExtension can therefore be
                                    // empty while the catalog row gets 001.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Extension"].ToString()))
                                        command.Parameters.AddWithValue("@_Extension", "001");
                                    else
                                        command.Parameters.AddWithValue("@_Extension", dtCatTemp.Rows[i]["Extension"].ToString());

                                    // BBExtension is a class field passed to UpdateToBBCatalog
                                    // after execution, so it has to hold the current row's
                                    // extension before that point.
                                    BBExtension = dtCatTemp.Rows[i]["Extension"].ToString();

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["File"].ToString()))
                                        command.Parameters.AddWithValue("@_File", "");
                                    else
                                    {
                                        // For BMR rows with a non-empty File, File is replaced by
                                        // a name built from the first two characters of StoreName,
                                        // with an underscore there turned into :.VHD. A StoreName
                                        // starting with D_ gives D:.VHD, and one starting with D:
                                        // passes those two characters unchanged. A StoreName
                                        // shorter than two characters makes Substring throw, and
                                        // the row falls into the catch. An empty File is sent
                                        // empty even for BMR rows.
                                        if (isBMR)
                                        {
                                            string driveLetter = dtCatTemp.Rows[i]["StoreName"].ToString();
                                            driveLetter = driveLetter.Substring(0, 2);
                                            if (driveLetter.Contains("_"))
                                            {
                                                driveLetter = driveLetter.Replace("_", ":.VHD");
                                            }
                                            command.Parameters.AddWithValue("@_File", driveLetter);
                                        }
                                        else
                                            command.Parameters.AddWithValue("@_File", dtCatTemp.Rows[i]["File"].ToString());
                                    }


                                    // Restore is always sent as 0 on this path; the temp row's own
                                    // value is not read.
                                    command.Parameters.AddWithValue("@_Restore", "0");


                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Status"].ToString()))
                                        command.Parameters.AddWithValue("@_Status", "0");
                                    else
                                        command.Parameters.AddWithValue("@_Status", dtCatTemp.Rows[i]["Status"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Attributes"].ToString()))
                                        command.Parameters.AddWithValue("@_Attributes", "");
                                    else
                                        command.Parameters.AddWithValue("@_Attributes", dtCatTemp.Rows[i]["Attributes"].ToString());

                                    // For rows whose Plugin is exactly Exchange Server, Filename
                                    // comes from ExchFileName when that is non-empty and from
                                    // Filename otherwise, and the BMR rule is not applied. The
                                    // comparison is case-sensitive, so any other spelling takes
                                    // the general branch.
                                    if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()) && dtCatTemp.Rows[i]["Plugin"].ToString() == "Exchange Server")
                                    {
                                        if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["ExchFileName"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@_Filename", dtCatTemp.Rows[i]["ExchFileName"].ToString());
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@_Filename", dtCatTemp.Rows[i]["Filename"].ToString());
                                        }
                                    }
                                    else
                                    {
                                        // Outside the Exchange case, an empty Filename is sent
                                        // empty. Otherwise BMR rows get the drive name from
                                        // StoreName as for File, but with a lowercase .vhd suffix,
                                        // and all other rows send Filename as it is.
                                        if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Filename"].ToString()))
                                            command.Parameters.AddWithValue("@_Filename", "");
                                        else
                                        {
                                            if (isBMR)
                                            {
                                                string driveLetter = dtCatTemp.Rows[i]["StoreName"].ToString();
                                                driveLetter = driveLetter.Substring(0, 2);
                                                if (driveLetter.Contains("_"))
                                                {
                                                    driveLetter = driveLetter.Replace("_", ":.vhd");
                                                }
                                                command.Parameters.AddWithValue("@_Filename", driveLetter);
                                            }
                                            else
                                                command.Parameters.AddWithValue("@_Filename", dtCatTemp.Rows[i]["Filename"].ToString());
                                        }
                                    }

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["StoreMethod"].ToString()))
                                        command.Parameters.AddWithValue("@_StoreMethod", "0");
                                    else
                                        command.Parameters.AddWithValue("@_StoreMethod", dtCatTemp.Rows[i]["StoreMethod"].ToString());


                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["StoreName"].ToString()))
                                        command.Parameters.AddWithValue("@_StoreName", "");
                                    else
                                        command.Parameters.AddWithValue("@_StoreName", dtCatTemp.Rows[i]["StoreName"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["LongPathID"].ToString()))
                                        command.Parameters.AddWithValue("@_LongPathID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_LongPathID", dtCatTemp.Rows[i]["LongPathID"].ToString());


                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["OrigSize"].ToString()))
                                        command.Parameters.AddWithValue("@_OrigSize", "0");
                                    else
                                        command.Parameters.AddWithValue("@_OrigSize", dtCatTemp.Rows[i]["OrigSize"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["PrepSize"].ToString()))
                                        command.Parameters.AddWithValue("@_PrepSize", "0");
                                    else
                                        command.Parameters.AddWithValue("@_PrepSize", dtCatTemp.Rows[i]["PrepSize"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["PrepResult"].ToString()))
                                        command.Parameters.AddWithValue("@_PrepResult", "0");
                                    else
                                        command.Parameters.AddWithValue("@_PrepResult", dtCatTemp.Rows[i]["PrepResult"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["TrfResult"].ToString()))
                                        command.Parameters.AddWithValue("@_TrfResult", "0");
                                    else
                                        command.Parameters.AddWithValue("@_TrfResult", dtCatTemp.Rows[i]["TrfResult"].ToString());

                                    // EncryptMethod defaults to 1 here, while the inline path
                                    // below sends 0 for an empty value.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["EncryptMethod"].ToString()))
                                        command.Parameters.AddWithValue("@_EncryptMethod", "1");
                                    else
                                        command.Parameters.AddWithValue("@_EncryptMethod", dtCatTemp.Rows[i]["EncryptMethod"].ToString());


                                    // SubFolder defaults to /001 on this path; the inline path
                                    // stores an empty SubFolder as it is.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["SubFolder"].ToString()))
                                        command.Parameters.AddWithValue("@_SubFolder", "/001");
                                    else
                                        command.Parameters.AddWithValue("@_SubFolder", dtCatTemp.Rows[i]["SubFolder"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Patch"].ToString()))
                                        command.Parameters.AddWithValue("@_Patch", "0");
                                    else
                                        command.Parameters.AddWithValue("@_Patch", dtCatTemp.Rows[i]["Patch"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString()))
                                        command.Parameters.AddWithValue("@_PatchName", "");
                                    else
                                        command.Parameters.AddWithValue("@_PatchName", dtCatTemp.Rows[i]["PatchName"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["FullPFolder"].ToString()))
                                        command.Parameters.AddWithValue("@_FullPFolder", "");
                                    else
                                        command.Parameters.AddWithValue("@_FullPFolder", dtCatTemp.Rows[i]["FullPFolder"].ToString());

                                    // A non-empty Plugin sets bWindowsAPlugin before the value is
                                    // sent. An empty Plugin is sent as an empty string and leaves
                                    // the flag as it was.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                        command.Parameters.AddWithValue("@_Plugin", "");
                                    else
                                    {
                                        bWindowsAPlugin = true;
                                        command.Parameters.AddWithValue("@_Plugin", dtCatTemp.Rows[i]["Plugin"].ToString());
                                    }
                                    // BackupLocation defaults to 1000 here; the inline path has no
                                    // default for it.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["BackupLocation"].ToString()))
                                        command.Parameters.AddWithValue("@_BackupLocation", "1000");
                                    else
                                        command.Parameters.AddWithValue("@_BackupLocation", dtCatTemp.Rows[i]["BackupLocation"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["DependentFolder"].ToString()))
                                        command.Parameters.AddWithValue("@_DependentFolder", "");
                                    else
                                        command.Parameters.AddWithValue("@_DependentFolder", dtCatTemp.Rows[i]["DependentFolder"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["DependentSN"].ToString()))
                                        command.Parameters.AddWithValue("@_DependentSN", "");
                                    else
                                        command.Parameters.AddWithValue("@_DependentSN", dtCatTemp.Rows[i]["DependentSN"].ToString());

                                    // An empty ModifiedDate defaults to the current time, which is
                                    // formatted and parsed back with the current culture and so
                                    // loses its fractional seconds. A given value is sent as a
                                    // string in the same pattern. Unlike DateStamp, both branches
                                    // here use the current culture.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["ModifiedDate"].ToString()))
                                        command.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                    else
                                        command.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(dtCatTemp.Rows[i]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchResult"].ToString()))
                                        command.Parameters.AddWithValue("@_PatchResult", "0");
                                    else
                                        command.Parameters.AddWithValue("@_PatchResult", dtCatTemp.Rows[i]["PatchResult"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["LPathID"].ToString()))
                                        command.Parameters.AddWithValue("@_LPathID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_LPathID", dtCatTemp.Rows[i]["LPathID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["PartialPurge"].ToString()))
                                        command.Parameters.AddWithValue("@_PartialPurge", "0");
                                    else
                                        command.Parameters.AddWithValue("@_PartialPurge", dtCatTemp.Rows[i]["PartialPurge"].ToString());

                                    // ProcessStage defaults to 4 when empty; the inline path sends
                                    // the value as read, even when it is empty.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["ProcessStage"].ToString()))
                                        command.Parameters.AddWithValue("@_ProcessStage", "4");
                                    else
                                        command.Parameters.AddWithValue("@_ProcessStage", dtCatTemp.Rows[i]["ProcessStage"].ToString());

                                    // FileIndex is derived, not copied. A positive LPathID gives
                                    // 0. Otherwise FileIndex is the length of the directory part
                                    // of the FileName column. A directory of three characters
                                    // after trimming, such as a drive root C:\, gives 2;
                                    // C:\Data\a.txt has the directory C:\Data and gives 7. A
                                    // non-numeric LPathID, or a FileName that FileInfo rejects
                                    // such as an empty one, throws into the catch, which sends 0.
                                    // The index follows the FileName column even where @_Filename
                                    // was taken from ExchFileName or StoreName.
                                    int intPathId = 0;
                                    try
                                    {
                                        System.IO.FileInfo fFile = new System.IO.FileInfo(dtCatTemp.Rows[i]["FileName"].ToString());
                                        string sFileDir = fFile.DirectoryName;
                                        if (dtCatTemp.Rows[i]["LPathID"].ToString() == "")
                                        {
                                            intPathId = 0;
                                        }
                                        else if (Convert.ToInt32(dtCatTemp.Rows[i]["LPathID"].ToString()) > 0)
                                        {
                                            intPathId = Convert.ToInt32(dtCatTemp.Rows[i]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            intPathId = 0;
                                        }
                                        if (intPathId > 0)
                                        {
                                            command.Parameters.AddWithValue("@_FileIndex", "0");
                                        }
                                        else
                                        {
                                            // Only this comparison trims. The length sent below is
                                            // taken from the untrimmed directory name.
                                            if (sFileDir.Trim().Length == 3)
                                            {
                                                command.Parameters.AddWithValue("@_FileIndex", "2");
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@_FileIndex", sFileDir.Length.ToString());
                                            }
                                        }
                                    }

                                    catch (Exception Excp)
                                    {
                                        // Exception messages are lowered and matched against three
                                        // fixed phrases. A match is stored in sTrans_DBError and
                                        // reported through WriteBackupErrorinSessioninfo; any
                                        // other error is absorbed here without being logged. In
                                        // both cases FileIndex falls back to 0 and the row carries
                                        // on. The same phrase check recurs in every catch of this
                                        // method.
                                        if (Excp.Message.ToString().ToLower().Contains("system resource exceeded")
                                                || Excp.Message.ToString().ToLower().Contains("unspecified error")
                                                || Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = Excp.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        intPathId = 0;
                                        command.Parameters.AddWithValue("@_FileIndex", "0");
                                    }

                                    // An empty strVersion is replaced by a fixed version string.
                                    // The inline path sends strVersion without this fallback.
                                    if (string.IsNullOrEmpty(strVersion))
                                        command.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                    else
                                        command.Parameters.AddWithValue("@_FileVersion", strVersion);

                                    // Split is sent as the string 0 when empty and otherwise as a
                                    // bool. Convert.ToBoolean accepts only True or False, ignoring
                                    // case and surrounding spaces, so a value such as 1 throws and
                                    // the row is logged and kept.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Split"].ToString()))
                                        command.Parameters.AddWithValue("@_Split", "0");
                                    else
                                    {
                                        command.Parameters.AddWithValue("@_Split", Convert.ToBoolean(dtCatTemp.Rows[i]["Split"].ToString()));
                                    }

                                    // BitBackupModule and SplitCount are converted to int before
                                    // sending, unlike the string-valued columns around them. A
                                    // non-numeric value therefore fails the row here rather than
                                    // inside the procedure.
                                    if (dtCatTemp.Rows[i]["BitBackupModule"].ToString() == "")
                                        command.Parameters.AddWithValue("@_BitBackupModule", 0);
                                    else
                                        command.Parameters.AddWithValue("@_BitBackupModule", Convert.ToInt32(dtCatTemp.Rows[i]["BitBackupModule"].ToString()));

                                    if (dtCatTemp.Rows[i]["SplitCount"].ToString() == "")
                                        command.Parameters.AddWithValue("@_SplitCount", 0);
                                    else
                                        command.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(dtCatTemp.Rows[i]["SplitCount"].ToString()));



                                    // An empty CloudBackupLocation becomes a fixed string of
                                    // zeros; the inline path sends an empty value as it is.
                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["CloudBackupLocation"].ToString()))
                                        command.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                    else
                                        command.Parameters.AddWithValue("@_CloudBackupLocation", dtCatTemp.Rows[i]["CloudBackupLocation"].ToString());


                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["S3ID"].ToString()))
                                        command.Parameters.AddWithValue("@_S3ID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_S3ID", dtCatTemp.Rows[i]["S3ID"].ToString());


                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["ODID"].ToString()))
                                        command.Parameters.AddWithValue("@_ODID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_ODID", dtCatTemp.Rows[i]["ODID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["GDID"].ToString()))
                                        command.Parameters.AddWithValue("@_GDID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_GDID", dtCatTemp.Rows[i]["GDID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["DBXID"].ToString()))
                                        command.Parameters.AddWithValue("@_DBXID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_DBXID", dtCatTemp.Rows[i]["DBXID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["OneDriveFileID"].ToString()))
                                        command.Parameters.AddWithValue("@_OneDriveFileID", "");
                                    else
                                        command.Parameters.AddWithValue("@_OneDriveFileID", dtCatTemp.Rows[i]["OneDriveFileID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["GoogleDriveFileID"].ToString()))
                                        command.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                    else
                                        command.Parameters.AddWithValue("@_GoogleDriveFileID", dtCatTemp.Rows[i]["GoogleDriveFileID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["BBCatID"].ToString()))
                                        command.Parameters.AddWithValue("@_BBCatID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_BBCatID", dtCatTemp.Rows[i]["BBCatID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                        command.Parameters.AddWithValue("@_OneDriveDownloadFileID", "");
                                    else
                                        command.Parameters.AddWithValue("@_OneDriveDownloadFileID", dtCatTemp.Rows[i]["OneDriveDownloadFileID"].ToString());

                                    if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["HyperVCatID"].ToString()))
                                        command.Parameters.AddWithValue("@_HyperVCatID", "0");
                                    else
                                        command.Parameters.AddWithValue("@_HyperVCatID", dtCatTemp.Rows[i]["HyperVCatID"].ToString());


                                    // These chunk-tracking fields are class fields shared with
                                    // SelectFromBBCatalog and UpdateToBBCatalog. Resetting them
                                    // here keeps a previous row's values out of this row's
                                    // updates, so at execution they hold either what
                                    // SelectFromBBCatalog set or these defaults. BBCatIDStatus is
                                    // not reset here.
                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";
                                    // DBNull becomes 0, and any other value goes through
                                    // Convert.ToInt64. A non-numeric BBCatID therefore throws
                                    // before the procedure runs, and the row is kept.
                                    BBCatID = Convert.ToInt64(dtCatTemp.Rows[i]["BBCatID"] == System.DBNull.Value ? 0 : Convert.ToInt64(dtCatTemp.Rows[i]["BBCatID"]));
                                    // SelectFromBBCatalog runs before the insert and only for
                                    // positive ids. Zero or negative ids skip all chunk tracking
                                    // for this row.
                                    if (BBCatID > 0)
                                    {
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }

                                    // ExecuteNonQuery returns the row count the server reports.
                                    // Any nonzero count, including -1 from a procedure that turns
                                    // row counting off, counts as inserted and later lets the temp
                                    // record be deleted.
                                    res = command.ExecuteNonQuery();
                                    rowInserted = res != 0;
                                    if (res != 0)
                                    {
                                        // After a successful insert, each row with a positive
                                        // BBCatID adds one to TotalChunckTransferCount. When
                                        // BBCatIDStatus is 1 and the count then equals
                                        // TotalChunckCount, UpdateToBBCatalog runs twice, first
                                        // with its two flags as false, true and then as true,
                                        // false. Every other case calls it once with both flags
                                        // false. For example, with TotalChunckCount at 1 and the
                                        // transfer count rising from 0 to 1, the pair of calls
                                        // runs.
                                        if (BBCatID > 0)
                                        {
                                            TotalChunckTransferCount++;
                                            if (BBCatIDStatus == 1)
                                            {
                                                if (TotalChunckCount == TotalChunckTransferCount)
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, bWindowsAPlugin);
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, bWindowsAPlugin);
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bWindowsAPlugin);
                                                }
                                            }
                                            else
                                            {
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bWindowsAPlugin);
                                            }
                                        }
                                    }



                                    // When bSplit is set, the output @ID value is converted to
                                    // long and kept as lastID. A value that can't be converted,
                                    // such as DBNull, is ignored, and lastID keeps its earlier
                                    // value.
                                    if (bSplit)
                                    {
                                        try
                                        {
                                            lastID = Convert.ToInt64(param.Value);
                                        }
                                        catch (Exception)
                                        { }
                                    }
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - Result: " + res, 3, 1);
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - End", 3, 1);

                                    command.Dispose();
                                }
                                catch (Exception Excp)
                                {
                                    // A failure before execution leaves rowInserted false, so the
                                    // row stays in the temp store. A failure raised after a
                                    // successful execute, for example inside UpdateToBBCatalog,
                                    // leaves rowInserted true, and the temp record is still
                                    // deleted. Every failure is logged, whether or not it matches
                                    // a phrase.
                                    if (Excp.Message.ToString().ToLower().Contains("system resource exceeded")
                                                || Excp.Message.ToString().ToLower().Contains("unspecified error")
                                                || Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = Excp.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()) Stored Procedure SQL Ex: " + Excp.Message.ToString(), 0, 0);
                                }
                                finally
                                {
                                }
                            }
                            else
                            {
                                // The column list is built for each row. PatchName and Plugin are
                                // included only when non-empty; otherwise those columns take
                                // whatever the table gives them. The values list below and the
                                // parameters added inside the try must change together with this
                                // list, because a placeholder without a matching parameter makes
                                // the statement fail.
                                strQuery = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                                if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString()))
                                    strQuery += "[PatchName], ";

                                strQuery += "[FullPFolder], ";
                                if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                {
                                }
                                else
                                {
                                    // bWindowsAPlugin is set here as on the stored-procedure path.
                                    // It is set again when the values list is built, with the same
                                    // effect.
                                    bWindowsAPlugin = true;
                                    strQuery += "[Plugin], ";
                                }

                                strQuery += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID], [HyperVCatID])";
                                strQuery += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                                if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString())) { strQuery += "@PatchName, "; }
                                strQuery += "@FullPFolder, ";
                                if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                { }
                                else
                                {
                                    bWindowsAPlugin = true;
                                    strQuery += "@Plugin, ";
                                }
                                // With bSplit set, SELECT SCOPE_IDENTITY() is appended in the same
                                // batch. ExecuteScalar then returns the identity generated by this
                                // INSERT, not one generated by a trigger or by another session.
                                if (bSplit)
                                    strQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID);SELECT SCOPE_IDENTITY();";
                                else
                                    strQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID)";



                                // The logged text contains only placeholder names, not values, so
                                // no row data reaches the log from this line.
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> query : " + strQuery, 0, 1);
                                }
                                // The using block disposes the command on every exit, including
                                // when a conversion below throws.
                                using (SqlCommand command = new SqlCommand(strQuery, con))
                                {
                                    try
                                    {
                                        // This path gives DateStamp no default. An empty or
                                        // unparsable value throws, the row is only logged, and it
                                        // is kept in the temp store.
                                        command.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(dtCatTemp.Rows[i]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                        // Numeric columns on this path are converted with
                                        // Convert.ToInt32 or ToInt64 before sending. An empty
                                        // value becomes 0, and a non-numeric or out-of-range value
                                        // throws, so the whole row is logged by the catch below
                                        // and kept in the temp store.
                                        if (dtCatTemp.Rows[i]["SetNameID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@SetNameID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(dtCatTemp.Rows[i]["SetNameID"].ToString()));
                                        }

                                        // Text columns such as Extension, Attributes and SubFolder
                                        // are sent exactly as read, with no default, so an empty
                                        // value is stored empty.
                                        command.Parameters.AddWithValue("@Extension", dtCatTemp.Rows[i]["Extension"].ToString());

                                        BBExtension = dtCatTemp.Rows[i]["Extension"].ToString();

                                        // Unlike on the stored-procedure path, the BMR rule here
                                        // applies whatever File holds, even an empty value, and it
                                        // is checked before the Exchange rule for Filename. The
                                        // drive name gets .VHD for File and .vhd for Filename.
                                        if (isBMR)
                                        {
                                            string driveLetter = dtCatTemp.Rows[i]["StoreName"].ToString();
                                            driveLetter = driveLetter.Substring(0, 2);
                                            if (driveLetter.Contains("_"))
                                            {
                                                driveLetter = driveLetter.Replace("_", ":.VHD");
                                            }
                                            command.Parameters.AddWithValue("@File", driveLetter);
                                        }
                                        else
                                            command.Parameters.AddWithValue("@File", dtCatTemp.Rows[i]["File"].ToString());

                                        // Restore is always 0, sent as an int.
                                        command.Parameters.AddWithValue("@Restore", 0);
                                        if (dtCatTemp.Rows[i]["Status"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@Status", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Status", Convert.ToInt32(dtCatTemp.Rows[i]["Status"].ToString()));
                                        }

                                        command.Parameters.AddWithValue("@Attributes", dtCatTemp.Rows[i]["Attributes"].ToString());

                                        if (isBMR)
                                        {
                                            string driveLetter = dtCatTemp.Rows[i]["StoreName"].ToString();
                                            driveLetter = driveLetter.Substring(0, 2);
                                            if (driveLetter.Contains("_"))
                                            {
                                                driveLetter = driveLetter.Replace("_", ":.vhd");
                                            }
                                            command.Parameters.AddWithValue("@Filename", driveLetter);
                                        }
                                        else
                                        {
                                            // For non-BMR rows the Exchange Server rule matches
                                            // the stored-procedure path: ExchFileName is used when
                                            // it is non-empty, and Filename otherwise.
                                            if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()) && dtCatTemp.Rows[i]["Plugin"].ToString() == "Exchange Server")
                                            {
                                                if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["ExchFileName"].ToString()))
                                                {
                                                    command.Parameters.AddWithValue("@Filename", dtCatTemp.Rows[i]["ExchFileName"].ToString());
                                                }
                                                else
                                                {
                                                    command.Parameters.AddWithValue("@Filename", dtCatTemp.Rows[i]["Filename"].ToString());
                                                }
                                            }
                                            else
                                                command.Parameters.AddWithValue("@Filename", dtCatTemp.Rows[i]["Filename"].ToString());
                                        }

                                        if (dtCatTemp.Rows[i]["StoreMethod"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@StoreMethod", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(dtCatTemp.Rows[i]["StoreMethod"].ToString()));
                                        }

                                        command.Parameters.AddWithValue("@StoreName", dtCatTemp.Rows[i]["StoreName"].ToString());
                                        if (dtCatTemp.Rows[i]["LongPathID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@LongPathID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@LongPathID", Convert.ToInt32(dtCatTemp.Rows[i]["LongPathID"].ToString()));
                                        }
                                        if (dtCatTemp.Rows[i]["OrigSize"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@OrigSize", 0);
                                        }
                                        else
                                        {
                                            // OrigSize and PrepSize use Convert.ToInt64, so they
                                            // accept sizes beyond the int range; the other numeric
                                            // columns here are limited to int.
                                            command.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(dtCatTemp.Rows[i]["OrigSize"].ToString()));

                                        }

                                        if (dtCatTemp.Rows[i]["PrepSize"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@PrepSize", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(dtCatTemp.Rows[i]["PrepSize"].ToString()));
                                        }

                                        if (dtCatTemp.Rows[i]["PrepResult"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@PrepResult", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(dtCatTemp.Rows[i]["PrepResult"].ToString()));
                                        }
                                        if (dtCatTemp.Rows[i]["TrfResult"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@TrfResult", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(dtCatTemp.Rows[i]["TrfResult"].ToString()));
                                        }

                                        // EncryptMethod defaults to 0 here, while the
                                        // stored-procedure path sends 1 for an empty value.
                                        if (dtCatTemp.Rows[i]["EncryptMethod"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@EncryptMethod", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(dtCatTemp.Rows[i]["EncryptMethod"].ToString()));
                                        }
                                        command.Parameters.AddWithValue("@SubFolder", dtCatTemp.Rows[i]["SubFolder"].ToString());

                                        if (dtCatTemp.Rows[i]["Patch"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@Patch", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Patch", Convert.ToInt32(dtCatTemp.Rows[i]["Patch"].ToString()));
                                        }
                                        // PatchName and Plugin are added only under the same tests
                                        // that put their placeholders into strQuery, which keeps
                                        // the parameters and placeholders in step.
                                        if (!string.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@PatchName", dtCatTemp.Rows[i]["PatchName"].ToString());
                                        }
                                        command.Parameters.AddWithValue("@FullPFolder", dtCatTemp.Rows[i]["FullPFolder"].ToString());
                                        if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                        { }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Plugin", dtCatTemp.Rows[i]["Plugin"].ToString());
                                        }
                                        // These values have no default on this path. An empty
                                        // BackupLocation, for example, is stored empty instead of
                                        // as 1000.
                                        command.Parameters.AddWithValue("@BackupLocation", dtCatTemp.Rows[i]["BackupLocation"].ToString());
                                        command.Parameters.AddWithValue("@DependentFolder", dtCatTemp.Rows[i]["DependentFolder"].ToString());
                                        command.Parameters.AddWithValue("@DependentSN", dtCatTemp.Rows[i]["DependentSN"].ToString());
                                        // ModifiedDate is parsed with the current culture and sent
                                        // as a formatted string. An empty or unparsable value
                                        // throws and the row is kept, because this path doesn't
                                        // substitute the current time.
                                        command.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(dtCatTemp.Rows[i]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                        if (dtCatTemp.Rows[i]["PatchResult"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@PatchResult", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(dtCatTemp.Rows[i]["PatchResult"].ToString()));
                                        }

                                        if (dtCatTemp.Rows[i]["LPathID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@LPathID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@LPathID", Convert.ToInt32(dtCatTemp.Rows[i]["LPathID"].ToString()));
                                        }

                                        // PartialPurge and ProcessStage go in as strings, without
                                        // the defaults the stored-procedure path applies.
                                        command.Parameters.AddWithValue("@PartialPurge", dtCatTemp.Rows[i]["PartialPurge"].ToString());
                                        command.Parameters.AddWithValue("@ProcessStage", dtCatTemp.Rows[i]["ProcessStage"].ToString());

                                        int intPathId = 0;
                                        // FileIndex here is derived from the directory part of the
                                        // FileName column. A trimmed length of 3 gives 2, and any
                                        // other trimmed length is sent as it is. Unlike on the
                                        // stored-procedure path, a FileName that FileInfo rejects
                                        // is not caught separately, so it fails the whole row.
                                        System.IO.FileInfo fFile = new System.IO.FileInfo(dtCatTemp.Rows[i]["FileName"].ToString());
                                        string sFileDir = fFile.DirectoryName;
                                        if (intPathId > 0)
                                        {
                                            command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                        }
                                        else
                                        {
                                            if (sFileDir.Trim().Length == 3)
                                            {
                                                command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(sFileDir.Trim().Length.ToString()));
                                            }
                                        }
                                        // strVersion is sent without the fallback the
                                        // stored-procedure path uses.
                                        command.Parameters.AddWithValue("@FileVersion", strVersion);

                                        // Split follows the same rule as on the stored-procedure
                                        // path: the string 0 when empty, otherwise a bool from
                                        // Convert.ToBoolean, which throws on anything but True or
                                        // False.
                                        if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["Split"].ToString()))
                                            command.Parameters.AddWithValue("@Split", "0");
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Split", Convert.ToBoolean(dtCatTemp.Rows[i]["Split"].ToString()));
                                        }
                                        if (dtCatTemp.Rows[i]["BitBackupModule"].ToString() == "")
                                            command.Parameters.AddWithValue("@BitBackupModule", 0);
                                        else
                                            command.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(dtCatTemp.Rows[i]["BitBackupModule"].ToString()));

                                        if (dtCatTemp.Rows[i]["SplitCount"].ToString() == "")
                                            command.Parameters.AddWithValue("@SplitCount", 0);
                                        else
                                            command.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(dtCatTemp.Rows[i]["SplitCount"].ToString()));

                                        // CloudBackupLocation, OneDriveFileID and
                                        // GoogleDriveFileID go in as read, with no default.
                                        command.Parameters.AddWithValue("@CloudBackupLocation", dtCatTemp.Rows[i]["CloudBackupLocation"].ToString());

                                        if (dtCatTemp.Rows[i]["S3ID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@S3ID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@S3ID", Convert.ToInt32(dtCatTemp.Rows[i]["S3ID"].ToString()));
                                        }

                                        if (dtCatTemp.Rows[i]["ODID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@ODID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@ODID", Convert.ToInt32(dtCatTemp.Rows[i]["ODID"].ToString()));
                                        }

                                        if (dtCatTemp.Rows[i]["GDID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@GDID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@GDID", Convert.ToInt32(dtCatTemp.Rows[i]["GDID"].ToString()));
                                        }

                                        if (dtCatTemp.Rows[i]["DBXID"].ToString() == "")
                                        {
                                            command.Parameters.AddWithValue("@DBXID", 0);
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@DBXID", Convert.ToInt32(dtCatTemp.Rows[i]["DBXID"].ToString()));
                                        }

                                        command.Parameters.AddWithValue("@OneDriveFileID", dtCatTemp.Rows[i]["OneDriveFileID"].ToString());
                                        command.Parameters.AddWithValue("@GoogleDriveFileID", dtCatTemp.Rows[i]["GoogleDriveFileID"].ToString());

                                        // BBCatID, OneDriveDownloadFileID and HyperVCatID do get
                                        // defaults here, the same ones as on the stored-procedure
                                        // path, and are sent as strings.
                                        if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["BBCatID"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@BBCatID", "0");
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@BBCatID", dtCatTemp.Rows[i]["BBCatID"].ToString());
                                        }

                                        if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@OneDriveDownloadFileID", dtCatTemp.Rows[i]["OneDriveDownloadFileID"].ToString());
                                        }

                                        if (string.IsNullOrEmpty(dtCatTemp.Rows[i]["HyperVCatID"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@HyperVCatID", "0");
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@HyperVCatID", dtCatTemp.Rows[i]["HyperVCatID"].ToString());
                                        }
                                        // The shared chunk-tracking fields get the same per-row
                                        // reset as on the stored-procedure path. It happens before
                                        // SelectFromBBCatalog, so the update calls below see only
                                        // this row's values or the defaults.
                                        BBCatID = 0;
                                        TotalChunckCount = 0;
                                        TotalChunckTransferCount = 0;
                                        BBOrigName = "";
                                        BBCatID = Convert.ToInt64(dtCatTemp.Rows[i]["BBCatID"] == System.DBNull.Value ? 0 : Convert.ToInt64(dtCatTemp.Rows[i]["BBCatID"]));
                                        if (BBCatID > 0)
                                        {
                                            SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                        }

                                        int res2 = 0;
                                        // The lock on this instance covers execution and the
                                        // chunk-tracking updates, so no other thread that locks
                                        // the same instance can run in between and change the
                                        // shared BB fields. SelectFromBBCatalog above runs outside
                                        // the lock.
                                        lock (this)
                                        {
                                            command.CommandTimeout = intCommandTimeOut;
                                            if (bSplit)
                                            {
                                                // ExecuteScalar returns the first column of the
                                                // first result, which here is the SCOPE_IDENTITY
                                                // value. An id of 0 counts as not inserted. A DBNull
                                                // result makes Convert.ToInt64 throw, and the row is
                                                // logged and kept.
                                                lastID = Convert.ToInt64(command.ExecuteScalar());
                                                res2 = lastID != 0 ? 1 : 0;
                                            }
                                            else
                                                res2 = command.ExecuteNonQuery();
                                            rowInserted = res2 != 0;

                                            // When bSplit is set, the insert runs through
                                            // ExecuteScalar and res2 is 1 when an id came back, so
                                            // the chunk-count and UpdateToBBCatalog steps below run
                                            // on both branches.
                                            if (res2 != 0)
                                            {
                                                // Chunk tracking here follows the same rules as on
                                                // the stored-procedure path, including the paired
                                                // UpdateToBBCatalog calls when the counts meet.
                                                if (BBCatID > 0)
                                                {
                                                    TotalChunckTransferCount++;
                                                    if (BBCatIDStatus == 1)
                                                    {
                                                        if (TotalChunckCount == TotalChunckTransferCount)
                                                        {
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, bWindowsAPlugin);
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, bWindowsAPlugin);
                                                        }
                                                        else
                                                        {
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bWindowsAPlugin);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, bWindowsAPlugin);
                                                    }


                                                }
                                            }



                                        }


                                        // Dispose has its own try, so a failure here is only
                                        // logged and doesn't reach the row's catch.
                                        try
                                        {
                                            command.Dispose();
                                        }
                                        catch (Exception Excp)
                                        {
                                            if (Excp.Message.ToString().ToLower().Contains("system resource exceeded")
                                                || Excp.Message.ToString().ToLower().Contains("unspecified error")
                                                || Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sTrans_DBError = Excp.Message.ToString();
                                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }
                                            WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL(command.Dispose)). Exx -- " + Excp.Message.ToString(), 0, 1);
                                        }
                                    }
                                    catch (Exception Ex)
                                    {
                                        // This catch covers any failure in building or running the
                                        // inline insert. Besides the message, it logs both
                                        // connection strings in redacted form and the query text.
                                        // A failure before execution keeps the row in the temp
                                        // store; one after a successful execute still lets the
                                        // temp record be deleted.
                                        if (Ex.Message.ToString().ToLower().Contains("system resource exceeded")
                                                || Ex.Message.ToString().ToLower().Contains("unspecified error")
                                                || Ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = Ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()). Ex -- " + Ex.Message.ToString(), 0, 1);
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Trans ConnString : " + RedactConnectionString(sTransConnectionString), 0, 1);
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Batch ConnString : " + RedactConnectionString(sBatchConnString), 0, 1);
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Query : " + strQuery, 0, 1);
                                    }
                                }
                            }

                            // The connection is closed after every row on both paths, whatever the
                            // insert did. A failing Close is only logged, and the temp delete and
                            // the next row still follow.
                            try
                            {
                                con.Close();
                            }
                            catch (Exception Excp)
                            {
                                if (Excp.Message.ToString().ToLower().Contains("system resource exceeded")
                                                || Excp.Message.ToString().ToLower().Contains("unspecified error")
                                                || Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = Excp.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL(con.Close)). Exx -- " + Excp.Message.ToString(), 0, 1);
                            }

                            // catID is not a local. It receives lastID after every row when bSplit
                            // is set, so after the loop it holds the last id that was read, or 0
                            // if none was.
                            try
                            {
                                if (bSplit)
                                {
                                    catID = lastID;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // The temp record is deleted only after a successful insert. A row
                            // that failed conversion or execution is logged and kept in the temp
                            // store. If the first delete reports false it is tried once more, and
                            // the second result is not checked.
                            if (rowInserted && !DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dtCatTemp.Rows[i]["ID"].ToString())))
                            {
                                DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dtCatTemp.Rows[i]["ID"].ToString()));
                            }
                        }

                        // The temp table is disposed once the loop ends. A failure here goes
                        // through the phrase check but is not written to the log.
                        try
                        {
                            dtCatTemp.Dispose();
                        }
                        catch (Exception Excp)
                        {
                            if (Excp.Message.ToString().ToLower().Contains("system resource exceeded")
                                                || Excp.Message.ToString().ToLower().Contains("unspecified error")
                                                || Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = Excp.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            string strFormattedValue = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strFormattedValue, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }
                        return true;

                    }
                    else
                    {
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            string strFormattedValue = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strFormattedValue, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }
                        return false;
                    }
                }
            }
            catch (Exception Ex)
            {
                // The outer catch handles failures outside the per-row handlers, such as reading
                // the temp rows, opening the connection, building strQuery or converting a row ID
                // for deletion. It logs the message and the redacted connection strings, stops the
                // timer in the DB modes and returns false. Rows already processed keep their
                // inserts and their temp deletions.
                if (Ex.Message.ToString().ToLower().Contains("system resource exceeded")
                    || Ex.Message.ToString().ToLower().Contains("unspecified error")
                    || Ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = Ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()).. Ex -- " + Ex.Message.ToString(), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Trans ConnString : " + RedactConnectionString(sTransConnectionString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Batch ConnString : " + RedactConnectionString(sBatchConnString), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedValue = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strFormattedValue, 0, 0);
                    WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return false;
            }
        }
    }
}
