/*
 * Copies one row of the shared objDTtransfer table, chosen by index, into a SQL Server Catalog
 * table. It goes either through the Catalog_Insert_SP stored procedure or through an INSERT
 * statement assembled at run time, as IsSPInsert selects. Both paths read instance state such as
 * isBMR, bSplit, strVersion and intCommandTimeOut to shape the values. Both also reset and then
 * reuse the block-backup fields BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName
 * and BBExtension. For a positive BBCatID, SelectFromBBCatalog runs before the insert and
 * UpdateToBBCatalog after a successful one. Errors caught inside the method are logged, and a few
 * message fragments also go to WriteBackupErrorinSessioninfo.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Windows.Forms;

using Microsoft.Win32;

using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using Dart.Ftp;
using Dart.PowerTCP.Ftp;
using System.Net.Security;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Writes one row of objDTtransfer, picked by count, into the Catalog table. It uses the
        /// Catalog_Insert_SP stored procedure when IsSPInsert is set and a built INSERT statement
        /// otherwise. It returns true only when the insert wrote the row; an insert that threw is
        /// logged by the inner catch blocks and gives false. It also returns false when the table
        /// is null or empty, or when opening the connection or another outer step fails.
        /// When bSplit is set, the new record id is stored in catID.
        /// </summary>
        private bool InsertPrimaryCatalogforServerTransfer_SQL(string sTransConnectionString, int count)
        {
            // Becomes true whenever the row has a non-empty Plugin value, of any kind. It is
            // passed to every UpdateToBBCatalog call.
            bool isEnabledHyperV_Catalog = false;
            // Holds the new record id captured for split files. It stays 0 if the id could not be
            // read, and that 0 is then copied into catID.
            Int64 lastValueTemp = 0;
            // The output parameter is created here, outside the try blocks, so that its Value can
            // still be read after ExecuteNonQuery when bSplit is set.
            SqlParameter p = new SqlParameter();
            // Receives the ExecuteNonQuery result of the stored-procedure path only; the INSERT
            // path keeps its own retVal. ExecuteNonQuery returns -1 when the server reports no row
            // count, and -1 also counts as a written row in the test below, because only 0 is
            // treated as nothing written.
            Int64 retValue = 0;
            // Set once the insert has written the row; this is what the method returns.
            bool rowInserted = false;

            // swTransDB is started only for the "DB" and "DB-Trans" modes. Every exit path below
            // stops it under the same check, so the start and the stops must keep matching
            // conditions.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                // The Begin entry is written only in the two DB modes. The success, empty-table
                // and outer-catch exits each write a matching End entry under the same test.
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL() => Begin.", 0, 0);
                // Start DB Logging
                swTransDB.Start();
            }

            // The comparisons are exact and case-sensitive. So "DB-Trans" turns on only the timing
            // entries, not these trace entries, and a value such as "trans" turns on neither.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL().", 0, 1);
                // Only the label is logged here, not the connection string itself.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> sTransConnectionString : ", 0, 1);
            }

            // Declared outside the try block so that the outer catch can log whatever query text
            // was built before the failure.
            string sSQLComm = "";

            // Everything from building the connection to returning sits inside this try. A
            // malformed connection string, which makes the SqlConnection constructor throw,
            // therefore also ends in the outer catch with false.
            try
            {
                // The using block disposes the connection on each exit, including the two returns
                // inside it and an exception passed on to the outer catch.
                using (SqlConnection transCon = new SqlConnection(sTransConnectionString))
                {
                    // count must be a valid row index. A count outside the table throws, lands in
                    // the inner catch, and is only logged.
                    if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                    {
                        // The connection is opened only after the table check, so a null or empty
                        // table never reaches the server. A failure to open skips both insert
                        // paths and goes straight to the outer catch.
                        transCon.Open();
                        // In the stored-procedure path every value is sent as a string. Blank
                        // columns are replaced with defaults here, so the procedure always
                        // receives the full parameter set.
                        if (IsSPInsert)
                        {
                            try
                            {
                                // Exceptions from building the parameters, from
                                // SelectFromBBCatalog, from executing and from the
                                // UpdateToBBCatalog calls all land in the catch of this inner try.
                                // The method then still closes the connection and returns whether
                                // the row was written.
                                try
                                {
                                    // These stored-procedure start, result and end entries are
                                    // written whatever strNpLog holds, unlike the trace and timing
                                    // entries elsewhere in the method.
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() - Stored Procedure - Start", 3, 1);

                                    // The command is disposed only on the success path. If an
                                    // exception is thrown, it is left for the connection's using
                                    // block to clean up.
                                    SqlCommand sqlCmd = new SqlCommand("Catalog_Insert_SP", transCon);
                                    // With CommandType.StoredProcedure, ADO.NET binds the
                                    // parameters below by name. Their order here does not matter,
                                    // but each name must match a parameter of the procedure.
                                    sqlCmd.CommandType = CommandType.StoredProcedure;
                                    // CommandTimeout is in seconds, and a value of 0 lets the call
                                    // wait without limit.
                                    sqlCmd.CommandTimeout = intCommandTimeOut;

                                    //Set all parameter with return value

                                    p.ParameterName = "@ID";
                                    // The size is 8 bytes, matching the Int64 that is later read
                                    // back from p.Value for split files.
                                    p.Size = 8;
                                    // Declaring @ID as Output lets the procedure hand back the new
                                    // record id without returning a result set. That is why
                                    // ExecuteNonQuery is used in this path even for split files.
                                    p.Direction = ParameterDirection.Output;
                                    // The procedure must declare every parameter added to this
                                    // command. SQL Server rejects a call that passes a name the
                                    // procedure does not have.
                                    sqlCmd.Parameters.Add(p);

                                    // A blank DateStamp falls back to the current time,
                                    // round-tripped through the "MM/dd/yyyy h:mm:ss tt" format,
                                    // which drops the fractional seconds. A stored value is
                                    // instead sent as a formatted string, so the server has to
                                    // parse that string.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DateStamp"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_DateStamp", DateTime.ParseExact(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), "MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(objDTtransfer.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                    // The blank defaults in this path are strings such as "0". The
                                    // server converts them, like the column text passed through
                                    // below, to the types the procedure declares.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["SetNameID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_SetNameID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_SetNameID", objDTtransfer.Rows[count]["SetNameID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Extension"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Extension", "001");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                    // The raw Extension is kept even when it is blank, so
                                    // BBExtension can be empty while the parameter carries "001".
                                    // UpdateToBBCatalog receives this raw value.
                                    BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();

                                    // When File is blank the BMR rule below is not applied. A BMR
                                    // row with an empty File is then sent with an empty @_File
                                    // even if StoreName is set. The INSERT path applies the BMR
                                    // rule without this check.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["File"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_File", "");
                                    else
                                    {
                                        // For BMR rows, @_File is built from the first two
                                        // characters of StoreName, with "_" replaced by ":.VHD".
                                        // For example, "C_xyz" becomes "C" followed by ":.VHD". A
                                        // StoreName shorter than two characters makes Substring
                                        // throw.
                                        if (isBMR)
                                        {
                                            // StoreName is read straight from the row here,
                                            // because the @_StoreName parameter is only added
                                            // further down the sequence.
                                            string bmrFileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            bmrFileName = bmrFileName.Substring(0, 2);

                                            // When the first two characters contain no underscore
                                            // they are sent unchanged. For example, a StoreName of
                                            // "AB123" gives an @_File of "AB".
                                            if (bmrFileName.Contains("_"))
                                            {
                                                // Replace changes every underscore in the two
                                                // characters, so a StoreName that starts with two
                                                // underscores gets the suffix twice.
                                                bmrFileName = bmrFileName.Replace("_", ":.VHD");
                                            }
                                            sqlCmd.Parameters.AddWithValue("@_File", bmrFileName);
                                        }
                                        else
                                            sqlCmd.Parameters.AddWithValue("@_File", objDTtransfer.Rows[count]["File"].ToString());
                                    }

                                    // Restore is always sent as "0" for new catalogue rows.
                                    sqlCmd.Parameters.AddWithValue("@_Restore", "0");

                                    // Status, like most numeric columns in this path, is passed on
                                    // as text. A non-numeric value is therefore only rejected by
                                    // the server when the procedure runs, not while the parameters
                                    // are built.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Status"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Status", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_Status", objDTtransfer.Rows[count]["Status"].ToString());


                                    // Text columns default to an empty string rather than DBNull,
                                    // so the procedure receives a non-null value for each of them.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Attributes"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Attributes", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());

                                    // When Filename is blank, @_Filename is empty even for an
                                    // Exchange Server row that has an ExchFileName, because the
                                    // Exchange test is only reached in the non-empty branch.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Filename"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Filename", "");
                                    else
                                    {
                                        // This is the same BMR rule as @_File, but with a
                                        // lower-case ".vhd" suffix. Both must still read StoreName
                                        // even though the branch is chosen by Filename being
                                        // non-empty.
                                        if (isBMR)
                                        {
                                            // When both File and Filename are set, the @_File and
                                            // @_Filename of a BMR row differ only in the case of
                                            // the suffix, for example "C:.VHD" and "C:.vhd".
                                            string bmrFileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            bmrFileName = bmrFileName.Substring(0, 2);

                                            if (bmrFileName.Contains("_"))
                                            {
                                                bmrFileName = bmrFileName.Replace("_", ":.vhd");
                                            }
                                            sqlCmd.Parameters.AddWithValue("@_Filename", bmrFileName);
                                        }
                                        else
                                        {
                                            // For Exchange Server plugin rows, ExchFileName is
                                            // preferred as the stored file name. Filename is used
                                            // when ExchFileName is blank.
                                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) &&
                                            objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                            {
                                                // Reached only when Plugin equals "Exchange Server"
                                                // with that exact casing. Any other plugin name uses
                                                // the plain Filename below.
                                                if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                                {
                                                    sqlCmd.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                                }
                                                else
                                                {
                                                    sqlCmd.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                                }
                                            }
                                            else
                                                sqlCmd.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                    }

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["StoreMethod"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_StoreMethod", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_StoreMethod", objDTtransfer.Rows[count]["StoreMethod"].ToString());


                                    // StoreName itself is sent unchanged. Only the @_File and
                                    // @_Filename values above are derived from its first two
                                    // characters for BMR rows.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["StoreName"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_StoreName", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());

                                    // LongPathID is sent only in this path. The INSERT statement
                                    // below has no LongPathID column.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["LongPathID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_LongPathID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_LongPathID", objDTtransfer.Rows[count]["LongPathID"].ToString());

                                    // OrigSize and PrepSize are passed as text, so the size range
                                    // is whatever the procedure declares. The INSERT path converts
                                    // them to Int64 on the client.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OrigSize"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_OrigSize", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_OrigSize", objDTtransfer.Rows[count]["OrigSize"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PrepSize"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_PrepSize", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_PrepSize", objDTtransfer.Rows[count]["PrepSize"].ToString());

                                    // PrepResult and TrfResult default to "0" and, like the other
                                    // numeric columns here, are sent as text.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PrepResult"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_PrepResult", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_PrepResult", objDTtransfer.Rows[count]["PrepResult"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["TrfResult"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_TrfResult", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_TrfResult", objDTtransfer.Rows[count]["TrfResult"].ToString());

                                    // Unlike most other columns, a blank EncryptMethod defaults to
                                    // "1" in this path. The INSERT path below defaults it to 0.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["EncryptMethod"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_EncryptMethod", "1");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_EncryptMethod", objDTtransfer.Rows[count]["EncryptMethod"].ToString());

                                    // SubFolder, like Extension, gets a non-empty default here but
                                    // is sent raw by the INSERT path.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["SubFolder"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_SubFolder", "/001");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Patch"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Patch", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_Patch", objDTtransfer.Rows[count]["Patch"].ToString());

                                    // PatchName is always sent in this path, blank or not. The
                                    // INSERT path drops both the column and its parameter when
                                    // PatchName is blank.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_PatchName", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["FullPFolder"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_FullPFolder", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());

                                    // Any non-empty plugin value sets the flag, not only Hyper-V.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Plugin", "");
                                    else
                                    {
                                        // The flag is a local that starts false on each call and
                                        // is only ever raised. The UpdateToBBCatalog calls after
                                        // the insert read it.
                                        isEnabledHyperV_Catalog = true;
                                        sqlCmd.Parameters.AddWithValue("@_Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                    }
                                    // The non-empty blank defaults here and for
                                    // CloudBackupLocation below are sent as given. The INSERT path
                                    // sends a blank BackupLocation as an empty string instead.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BackupLocation"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_BackupLocation", "1000");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DependentFolder"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_DependentFolder", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DependentSN"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_DependentSN", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());
                                    // Unlike the DateStamp fallback, this one formats and parses
                                    // with the current culture and sends a DateTime. The non-blank
                                    // branch sends a formatted string.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["ModifiedDate"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(objDTtransfer.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchResult"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_PatchResult", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_PatchResult", objDTtransfer.Rows[count]["PatchResult"].ToString());

                                    // LPathID is sent here as text. The same column value is
                                    // parsed again below to choose FileIndex.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["LPathID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_LPathID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_LPathID", objDTtransfer.Rows[count]["LPathID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PartialPurge"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_PartialPurge", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());

                                    // A blank ProcessStage defaults to "4" here. The INSERT path
                                    // sends the raw value instead.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["ProcessStage"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_ProcessStage", "4");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());

                                    // FileIndex is the length of the file's directory path. A root
                                    // directory such as "C:\" has a length of 3 and is mapped to
                                    // 2. For a file in "C:\Data", the value is 7. Rows with a
                                    // positive LPathID always get 0.
                                    int fIndex = 0;
                                    // Each step that computes FileIndex is inside this try, so a
                                    // bad FileName or a non-numeric LPathID only turns FileIndex
                                    // into 0 and does not block the insert. The INSERT path builds
                                    // its FileInfo outside its try.
                                    try
                                    {
                                        // This reads the "FileName" column. DataRow lookups ignore
                                        // case, so it is the same column as "Filename" above. A
                                        // blank or invalid path throws, and the catch below then
                                        // sends 0.
                                        FileInfo fileInfo = new FileInfo(objDTtransfer.Rows[count]["FileName"].ToString());

                                        // FileInfo resolves a relative FileName against the
                                        // process's current directory. A relative path therefore
                                        // yields the length of that absolute directory.
                                        string sFilePath = fileInfo.DirectoryName;

                                        // DBNull turns into an empty string through ToString, so a
                                        // null LPathID also takes this branch.
                                        if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                        {
                                            fIndex = 0;
                                        }
                                        else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0)
                                        {
                                            // A non-numeric LPathID throws here and is caught
                                            // below, which also sends a FileIndex of 0.
                                            fIndex = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            fIndex = 0;
                                        }

                                        // fIndex only decides which branch runs, and its value is
                                        // never sent. Any positive LPathID gives the same
                                        // FileIndex of 0.
                                        if (fIndex > 0)
                                        {
                                            // The value is the text "0", like the other FileIndex
                                            // values in this path.
                                            sqlCmd.Parameters.AddWithValue("@_FileIndex", "0");
                                        }
                                        else
                                        {
                                            // The untrimmed length is sent in the else branch,
                                            // while the INSERT path trims first. The two paths can
                                            // differ when the directory name has surrounding
                                            // spaces.
                                            if (sFilePath.Trim().Length == 3)
                                            {
                                                sqlCmd.Parameters.AddWithValue("@_FileIndex", "2");
                                            }
                                            else
                                            {
                                                sqlCmd.Parameters.AddWithValue("@_FileIndex", sFilePath.Length.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // The try adds @_FileIndex only as its last step. On any
                                        // exception the parameter has not been added yet, so this
                                        // line cannot add it a second time.
                                        fIndex = 0;
                                        sqlCmd.Parameters.AddWithValue("@_FileIndex", "0");
                                    }

                                    // A blank strVersion is replaced by a fixed version string in
                                    // this path only. The INSERT path passes strVersion as it is.
                                    if (string.IsNullOrEmpty(strVersion))
                                        sqlCmd.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_FileVersion", strVersion);

                                    // Split must parse as "True" or "False" (in any letter case).
                                    // Any other text throws from the whole parameter block, and
                                    // the row is not inserted.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_Split", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BitBackupModule"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_BitBackupModule", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_BitBackupModule", objDTtransfer.Rows[count]["BitBackupModule"].ToString());

                                    // SplitCount is converted on the client in this path. A blank
                                    // gives the integer 0, and a non-numeric value throws and
                                    // skips the row.
                                    if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                        sqlCmd.Parameters.AddWithValue("@_SplitCount", 0);
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));

                                    // A blank CloudBackupLocation gets a fixed default string,
                                    // sent as text. The INSERT path sends a blank value unchanged.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["CloudBackupLocation"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());

                                    // S3ID, ODID, GDID and DBXID each default to "0" when blank
                                    // and are otherwise passed as text. The INSERT path converts
                                    // them to Int32.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["S3ID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_S3ID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_S3ID", objDTtransfer.Rows[count]["S3ID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["ODID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_ODID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_ODID", objDTtransfer.Rows[count]["ODID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["GDID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_GDID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_GDID", objDTtransfer.Rows[count]["GDID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DBXID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_DBXID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_DBXID", objDTtransfer.Rows[count]["DBXID"].ToString());

                                    // The OneDrive and Google Drive file ids default to empty
                                    // strings rather than "0", and the INSERT path does the same.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveFileID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_OneDriveFileID", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());

                                    // The raw BBCatID text is sent as the parameter. The numeric
                                    // BBCatID used for the block-backup bookkeeping is converted
                                    // separately a few lines below.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_BBCatID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_OneDriveDownloadFileID", "");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_OneDriveDownloadFileID", objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["HyperVCatID"].ToString()))
                                        sqlCmd.Parameters.AddWithValue("@_HyperVCatID", "0");
                                    else
                                        sqlCmd.Parameters.AddWithValue("@_HyperVCatID", objDTtransfer.Rows[count]["HyperVCatID"].ToString());


                                    // The chunk-tracking fields are reset before each row, so
                                    // values left over from a previous row cannot leak into this
                                    // row's UpdateToBBCatalog calls.
                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";

                                    // DBNull is mapped to 0 before conversion. A non-numeric value
                                    // throws and aborts the insert for this row.
                                    BBCatID = Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"] == System.DBNull.Value ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]));
                                    // SelectFromBBCatalog runs before the insert executes, so the
                                    // lookup happens even when the insert then fails. Only the
                                    // UpdateToBBCatalog calls depend on the insert's result.
                                    if (BBCatID > 0)
                                    {
                                        // This is expected to fill TotalChunckCount, BBOrigName
                                        // and BBCatIDStatus, which the completion test below
                                        // depends on.
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }

                                    // Chunk progress is recorded only after the catalogue row was
                                    // actually written. A value of 0 affected rows skips the
                                    // block-backup update.
                                    retValue = sqlCmd.ExecuteNonQuery();
                                    // rowInserted is set before the block-backup updates. An
                                    // exception from UpdateToBBCatalog still leaves it true, so
                                    // the method reports the row as written.
                                    rowInserted = retValue != 0;

                                    if (retValue != 0)
                                    {
                                        // A row with a BBCatID of 0 gets no chunk bookkeeping.
                                        if (BBCatID > 0)
                                        {
                                            // TotalChunckTransferCount was reset to 0 above. After
                                            // this line it is 1, unless SelectFromBBCatalog
                                            // changed it. So the completion branch is taken when
                                            // the recorded count equals that value.
                                            TotalChunckTransferCount += 1;
                                            // Any BBCatIDStatus other than 1 takes the single
                                            // progress update below, whatever the counts are.
                                            if (BBCatIDStatus == 1)
                                            {
                                                // When the final chunk arrives, UpdateToBBCatalog is
                                                // called twice with different flag pairs, first
                                                // (false, true) and then (true, false). Any other
                                                // progress is recorded with (false, false).
                                                if (TotalChunckCount == TotalChunckTransferCount)
                                                {
                                                    // For example, with BBCatIDStatus 1,
                                                    // TotalChunckCount 1, and TotalChunckTransferCount
                                                    // raised from 0 to 1, the counts match and this pair
                                                    // of calls runs. With TotalChunckCount 4, the count
                                                    // of 1 leads to the single update instead.
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, isEnabledHyperV_Catalog);
                                                    // The two calls pass the same ids, counts and names
                                                    // and differ only in the two flag arguments. They
                                                    // run in this order.
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, isEnabledHyperV_Catalog);
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, isEnabledHyperV_Catalog);
                                                }
                                            }
                                            else
                                            {
                                                // Rows whose block-backup entry is not in status 1
                                                // are updated with both flags false, even when the
                                                // counts match.
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, isEnabledHyperV_Catalog);
                                            }
                                        }
                                    }

                                    // In this path the id comes back through the @ID output
                                    // parameter. A null or unconvertible value is ignored, and
                                    // lastValueTemp stays 0.
                                    if (bSplit)
                                    {
                                        // The conversion has its own try, so a missing id does not
                                        // skip the log entries and the Dispose call that follow.
                                        try
                                        {
                                            // p.Value is DBNull when the procedure leaves @ID
                                            // unset. Convert.ToInt64 then throws, and
                                            // lastValueTemp keeps its 0.
                                            lastValueTemp = Convert.ToInt64(p.Value);
                                        }
                                        catch (Exception) { }
                                    }

                                    // retValue is logged even when it is 0, the only value that
                                    // marks the row as not written.
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() - Stored Procedure - Result: " + retValue, 3, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() - Stored Procedure - End", 3, 1);
                                    sqlCmd.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    // Only these three message fragments are raised to the session
                                    // info. All other errors are only written to the log. This
                                    // same test is repeated in every catch block of the method.
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                           || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        // sTrans_DBError holds the latest matching message, and
                                        // each new match overwrites it.
                                        sTrans_DBError = ex.Message.ToString();
                                        // WriteBackupErrorinSessioninfo receives the message as it
                                        // was, not lower-cased, because ToLower is used only for
                                        // the comparison.
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    // Errors that match the three fragments are logged here as
                                    // well, so they appear both in the session info and in the
                                    // log.
                                    WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()) Stored Procedure SQL Ex: " + ex.Message.ToString(), 0, 0);
                                }
                            }
                            finally
                            {
                            }
                        }
                        else
                        {
                            // The column list and the VALUES list are built in parallel. PatchName
                            // and Plugin are added to both only when the row has a value. The two
                            // conditional blocks must stay in step, or the column and value counts
                            // will no longer match.
                            sSQLComm = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";

                            // With both PatchName and Plugin set, the statement names 43 columns
                            // and 43 placeholders; with neither, it names 41. For each row, the
                            // tests here, the value list and the parameter adds below must agree.
                            if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            {
                            }
                            else
                            {
                                sSQLComm = sSQLComm + "[PatchName], ";
                            }
                            sSQLComm = sSQLComm + "[FullPFolder], ";

                            if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            {
                            }
                            else
                            {
                                // This sets the same flag as in the stored-procedure path. Any
                                // plugin name, including "Exchange Server", turns it on.
                                isEnabledHyperV_Catalog = true;
                                sSQLComm = sSQLComm + "[Plugin], ";
                            }
                            // The trailing columns are fixed. Their order must match the
                            // placeholder order in both VALUES tails below, because INSERT pairs
                            // columns and values by position.
                            sSQLComm = sSQLComm + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID], [HyperVCatID])";

                            // Placeholders are bound by name when the command runs, so the
                            // AddWithValue calls below need not follow this order.
                            sSQLComm = sSQLComm + " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";

                            if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            {
                            }
                            else
                            {
                                sSQLComm = sSQLComm + "@PatchName, ";
                            }

                            sSQLComm = sSQLComm + "@FullPFolder, ";
                            if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            {
                            }
                            else
                            {
                                sSQLComm = sSQLComm + "@Plugin, ";
                            }

                            // For split files, SCOPE_IDENTITY() is appended so that ExecuteScalar
                            // returns the new row's id.
                            if (bSplit)
                                sSQLComm = sSQLComm + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID);SELECT SCOPE_IDENTITY();";
                            else
                                sSQLComm = sSQLComm + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID, @HyperVCatID)";

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                // The logged method name differs from the real method name, so
                                // search for this text when reading the logs.
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> query : " + sSQLComm, 0, 1);
                            }

                            // This using block disposes the command even when the catch below
                            // handles an exception.
                            using (SqlCommand transCom = new SqlCommand(sSQLComm, transCon))
                            {
                                // Any exception up to and including the block-backup updates ends
                                // here. The row then counts as not written unless rowInserted was
                                // already set.
                                try
                                {
                                    // Unlike the stored-procedure path, there is no fallback here.
                                    // A blank or unparsable DateStamp throws, and the row is
                                    // skipped.
                                    transCom.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(objDTtransfer.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    // SetNameID, Status and the other numeric columns are
                                    // converted on the client in this path. A non-numeric value
                                    // throws before the command is sent, while the
                                    // stored-procedure path passes it on as text.
                                    if (objDTtransfer.Rows[count]["SetNameID"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@SetNameID", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"].ToString()));
                                    }

                                    // Extension, Attributes, StoreName and the other string
                                    // columns are sent as they are in this path. A blank value is
                                    // stored as an empty string rather than a default.
                                    transCom.Parameters.AddWithValue("@Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                    // BBExtension gets the raw Extension text here too, so a blank
                                    // Extension is stored and passed on as an empty string.
                                    BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();

                                    // Unlike the stored-procedure path, the BMR rule runs even
                                    // when File is blank.
                                    if (isBMR)
                                    {
                                        string bmrFileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                        bmrFileName = bmrFileName.Substring(0, 2);

                                        if (bmrFileName.Contains("_"))
                                        {
                                            bmrFileName = bmrFileName.Replace("_", ":.VHD");
                                        }
                                        transCom.Parameters.AddWithValue("@File", bmrFileName);
                                    }
                                    else
                                        transCom.Parameters.AddWithValue("@File", objDTtransfer.Rows[count]["File"].ToString());
                                    // Restore is sent as the integer 0 rather than the string "0"
                                    // that the other path uses.
                                    transCom.Parameters.AddWithValue("@Restore", 0);
                                    if (objDTtransfer.Rows[count]["Status"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@Status", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@Status", Convert.ToInt32(objDTtransfer.Rows[count]["Status"].ToString()));
                                    }

                                    transCom.Parameters.AddWithValue("@Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());

                                    // Exchange is checked before BMR here, while the
                                    // stored-procedure path checks BMR first. So a row that is
                                    // both BMR and Exchange gets a different Filename in each
                                    // path.
                                    if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) &&
                                        objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                    {
                                        if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                        {
                                            transCom.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                        }
                                        else
                                        {
                                            transCom.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                    }
                                    else
                                    {
                                        // BMR rows reach this test only when Plugin is not
                                        // "Exchange Server". An Exchange BMR row keeps its
                                        // ExchFileName or its Filename.
                                        if (isBMR)
                                        {
                                            string bmrFileName = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            bmrFileName = bmrFileName.Substring(0, 2);

                                            if (bmrFileName.Contains("_"))
                                            {
                                                bmrFileName = bmrFileName.Replace("_", ":.vhd");
                                            }
                                            // The lower-case suffix matches the stored-procedure
                                            // path, so a non-Exchange BMR row gets the same
                                            // Filename in both paths.
                                            transCom.Parameters.AddWithValue("@Filename", bmrFileName);
                                        }
                                        else
                                        {
                                            transCom.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                    }


                                    if (objDTtransfer.Rows[count]["StoreMethod"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@StoreMethod", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objDTtransfer.Rows[count]["StoreMethod"].ToString()));
                                    }
                                    transCom.Parameters.AddWithValue("@StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());
                                    // OrigSize and PrepSize are converted to Int64, so a size such
                                    // as 5000000000, too large for Int32, is accepted. PrepResult
                                    // and TrfResult use Int32.
                                    if (objDTtransfer.Rows[count]["OrigSize"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@OrigSize", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objDTtransfer.Rows[count]["OrigSize"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["PrepSize"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@PrepSize", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objDTtransfer.Rows[count]["PrepSize"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["PrepResult"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@PrepResult", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objDTtransfer.Rows[count]["PrepResult"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["TrfResult"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@TrfResult", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objDTtransfer.Rows[count]["TrfResult"].ToString()));
                                    }
                                    // A blank EncryptMethod is sent as 0 here, but as "1" in the
                                    // stored-procedure path.
                                    if (objDTtransfer.Rows[count]["EncryptMethod"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@EncryptMethod", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objDTtransfer.Rows[count]["EncryptMethod"].ToString()));
                                    }
                                    // SubFolder is sent raw, so a blank value is stored empty
                                    // rather than as the "/001" default of the other path.
                                    transCom.Parameters.AddWithValue("@SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());
                                    if (objDTtransfer.Rows[count]["Patch"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@Patch", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@Patch", Convert.ToInt32(objDTtransfer.Rows[count]["Patch"].ToString()));
                                    }
                                    // This add must use the same test as the column and value
                                    // lists above. If the placeholder were in the statement
                                    // without this parameter, SQL Server would reject the batch
                                    // for an undeclared variable.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());
                                    }

                                    transCom.Parameters.AddWithValue("@FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                    {
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                    }

                                    // BackupLocation, DependentFolder and DependentSN go in as
                                    // text with no defaults, so blanks are stored as empty
                                    // strings.
                                    transCom.Parameters.AddWithValue("@BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());
                                    transCom.Parameters.AddWithValue("@DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                    transCom.Parameters.AddWithValue("@DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());

                                    // A blank ModifiedDate makes Convert.ToDateTime throw a
                                    // FormatException, which ends this row in the catch below. The
                                    // stored-procedure path uses the current time instead.
                                    transCom.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(objDTtransfer.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    if (objDTtransfer.Rows[count]["PatchResult"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@PatchResult", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objDTtransfer.Rows[count]["PatchResult"].ToString()));
                                    }
                                    // A non-numeric LPathID throws at this conversion, before the
                                    // FileIndex logic below reads it again.
                                    if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@LPathID", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()));
                                    }
                                    // PartialPurge and ProcessStage are passed as strings, and the
                                    // server converts them to the column types.
                                    transCom.Parameters.AddWithValue("@PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());
                                    transCom.Parameters.AddWithValue("@ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());
                                    int fIndex = 0;
                                    // This is outside the try block. A blank or invalid FileName
                                    // throws to the outer catch, and the row is not inserted.
                                    FileInfo fileInfo = new FileInfo(objDTtransfer.Rows[count]["FileName"].ToString());
                                    // If DirectoryName is null, the Trim calls below throw and the
                                    // row ends in the catch at the end of this block.
                                    string sFilePath = fileInfo.DirectoryName;
                                    // Only the LPathID parsing is guarded here. The FileIndex
                                    // parameter itself is added after the try.
                                    try
                                    {
                                        if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                        {
                                            fIndex = 0;
                                        }
                                        else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0)
                                        {
                                            fIndex = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            fIndex = 0;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The failure is logged under its own tag, and FileIndex
                                        // then falls back to the directory-length rule.
                                        WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(LPathID)). Ex -- " + ex.Message.ToString(), 0, 1);
                                        fIndex = 0;
                                    }
                                    // As in the other path, a positive LPathID sends 0, and the
                                    // LPathID value itself is not used.
                                    if (fIndex > 0)
                                    {
                                        transCom.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                    }
                                    else
                                    {
                                        if (sFilePath.Trim().Length == 3)
                                        {
                                            transCom.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                        }
                                        else
                                        {
                                            // Converting the string form of the length gives back
                                            // the same integer, so the value is sent as an int
                                            // rather than as text.
                                            transCom.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(sFilePath.Trim().Length.ToString()));
                                        }
                                    }


                                    // strVersion is passed as it is. If it is null, AddWithValue
                                    // leaves the value unset and the command fails.
                                    transCom.Parameters.AddWithValue("@FileVersion", strVersion);
                                    // The else-if condition always holds when it is reached, so a
                                    // non-empty Split must be "True" or "False", or the conversion
                                    // throws.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                        transCom.Parameters.AddWithValue("@Split", "0");
                                    else if (objDTtransfer.Rows[count]["Split"].ToString()!= "")
                                    {
                                                transCom.Parameters.AddWithValue("@Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["BitBackupModule"].ToString() == "")
                                    {
                                        transCom.Parameters.AddWithValue("@BitBackupModule", 0);
                                    }
                                    else
                                    {
                                        transCom.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(objDTtransfer.Rows[count]["BitBackupModule"].ToString()));
                                    }

                                    // A blank SplitCount gives 0, matching the other path, and a
                                    // non-numeric one throws.
                                    if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                        transCom.Parameters.AddWithValue("@SplitCount", 0);
                                    else
                                        transCom.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));

                                    // CloudBackupLocation is sent raw, with no default for blanks
                                    // in this path.
                                    transCom.Parameters.AddWithValue("@CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());

                                    // S3ID, ODID, GDID and DBXID are converted to Int32 here,
                                    // while the other path passes their text.
                                    if (objDTtransfer.Rows[count]["S3ID"].ToString()=="")
                                        transCom.Parameters.AddWithValue("@S3ID", 0);
                                    else
                                        transCom.Parameters.AddWithValue("@S3ID", Convert.ToInt32(objDTtransfer.Rows[count]["S3ID"].ToString()));

                                    if (objDTtransfer.Rows[count]["ODID"].ToString() == "")
                                        transCom.Parameters.AddWithValue("@ODID", 0);
                                    else
                                        transCom.Parameters.AddWithValue("@ODID", Convert.ToInt32(objDTtransfer.Rows[count]["ODID"].ToString()));

                                    if (objDTtransfer.Rows[count]["GDID"].ToString() == "")
                                        transCom.Parameters.AddWithValue("@GDID", 0);
                                    else
                                        transCom.Parameters.AddWithValue("@GDID", Convert.ToInt32(objDTtransfer.Rows[count]["GDID"].ToString()));

                                    if (objDTtransfer.Rows[count]["DBXID"].ToString() == "")
                                        transCom.Parameters.AddWithValue("@DBXID", 0);
                                    else
                                        transCom.Parameters.AddWithValue("@DBXID", Convert.ToInt32(objDTtransfer.Rows[count]["DBXID"].ToString()));

                                    // Both cloud file ids are plain strings, so blanks become
                                    // empty strings, the same as the other path's defaults.
                                    transCom.Parameters.AddWithValue("@OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());
                                    transCom.Parameters.AddWithValue("@GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());

                                    // BBCatID, OneDriveDownloadFileID and HyperVCatID follow the
                                    // stored-procedure path's defaults, including passing the id
                                    // text unconverted.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                        transCom.Parameters.AddWithValue("@BBCatID", "0");
                                    else
                                        transCom.Parameters.AddWithValue("@BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                        transCom.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                    else
                                        transCom.Parameters.AddWithValue("@OneDriveDownloadFileID", objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString());

                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["HyperVCatID"].ToString()))
                                        transCom.Parameters.AddWithValue("@HyperVCatID", "0");
                                    else
                                        transCom.Parameters.AddWithValue("@HyperVCatID", objDTtransfer.Rows[count]["HyperVCatID"].ToString());


                                    // The same per-row reset as in the stored-procedure path. It
                                    // must run before SelectFromBBCatalog fills these fields.
                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";

                                    // This tests the text with IsNullOrEmpty instead of comparing
                                    // with DBNull. DBNull gives an empty string, so it also maps
                                    // to 0, and a non-numeric id throws.
                                    BBCatID = string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()) ? 0
                                        : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);

                                    if (BBCatID > 0)
                                    {
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }

                                    // Set from either ExecuteScalar or ExecuteNonQuery. In both
                                    // cases 0 means the row is reported as not written.
                                    int retVal = 0;
                                    // Only the execution and the chunk bookkeeping are serialised
                                    // on this instance. Building the parameters and reading
                                    // BBCatID happen outside the lock.
                                    lock (this)
                                    {
                                        // The timeout is set inside the lock, just before
                                        // execution, and applies to ExecuteScalar and
                                        // ExecuteNonQuery alike.
                                        transCom.CommandTimeout = intCommandTimeOut;
                                        // In split mode, ExecuteScalar is used and retVal is 1
                                        // when an id came back, so the block-backup progress
                                        // update below runs for split inserts too.
                                        if (bSplit)
                                        {
                                            // For example, when the new row gets id 1234,
                                            // lastValueTemp becomes 1234 and retVal becomes 1, and
                                            // catID is later set to 1234.
                                            lastValueTemp = Convert.ToInt64(transCom.ExecuteScalar());
                                            retVal = lastValueTemp != 0 ? 1 : 0;
                                        }
                                        else
                                            retVal = transCom.ExecuteNonQuery();
                                        // As in the other path, rowInserted is set before the
                                        // updates, so a failing UpdateToBBCatalog does not change
                                        // the result.
                                        rowInserted = retVal != 0;

                                        if (retVal != 0)
                                        {
                                            if (BBCatID > 0)
                                            {
                                                // The completion rules repeat the stored-procedure
                                                // path: status 1 with matching counts gives the
                                                // two-call sequence, and any other case gives a
                                                // single update.
                                                TotalChunckTransferCount += 1;
                                                if (BBCatIDStatus == 1)
                                                {
                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, isEnabledHyperV_Catalog);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, isEnabledHyperV_Catalog);
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, isEnabledHyperV_Catalog);
                                                    }
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, isEnabledHyperV_Catalog);
                                                }
                                            }
                                        }
                                    }
                                    transCom.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    // These are the same three fragments as in the
                                    // stored-procedure catch. The message is lower-cased before
                                    // the test, so the fragments must stay lower case to match.
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                        || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }

                                    WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : ", 0, 1);
                                    // The logged query is the statement text with placeholders, so
                                    // parameter values do not appear in the log.
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + sSQLComm, 0, 1);
                                }
                            }
                        }

                        // Runs for both paths after their own catches, so the connection is closed
                        // even when the insert failed.
                        try
                        {
                            // An explicit close inside the using block. A failure is only logged,
                            // and the method still goes on to return whether the row was written.
                            transCon.Close();
                            // The using block calls Dispose again on exit, and a second Dispose on
                            // a SqlConnection has no further effect.
                            transCon.Dispose();
                        }
                        catch (Exception exx)
                        {
                            if (exx.Message.ToString().ToLower().Contains("system resource exceeded") || exx.Message.ToString().ToLower().Contains("unspecified error")
                                    || exx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = exx.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }

                            // Close errors get their own tag, so they can be told apart from
                            // insert errors.
                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(con.Close)). Exx -- " + exx.Message.ToString(), 0, 1);
                        }

                        // Set file Transfer LastdetailId for each and every transfer files.
                        try
                        {
                            // catID is updated only in split mode. Otherwise it keeps the value
                            // from an earlier file.
                            if (bSplit)
                            {
                                // In split mode a failed insert leaves lastValueTemp at 0, so
                                // catID becomes 0 rather than keeping the previous file's id.
                                catID = lastValueTemp;
                            }
                        }
                        catch (Exception)
                        {
                        }

                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();

                            // Stopwatch.Start resumes rather than restarts, so Elapsed covers
                            // every run since swTransDB was created or last reset.
                            string sFormattedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => swTransDB : " + sFormattedTime, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => End.", 0, 0);
                            // The blank entry separates this call's block from the next one in the
                            // log.
                            WriteLogFile(" ", 0, 0);
                        }

                        // Reached whether or not the insert succeeded, because the inner catch
                        // blocks do not rethrow; the result tells the two apart.
                        return rowInserted;
                    }
                    else
                    {
                        // This is the same timing close as on the success path, taken when
                        // objDTtransfer is null or has no rows.
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();

                            string sFormattedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => swTransDB : " + sFormattedTime, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }

                        // No rows to insert. The timing is closed and false is returned without
                        // touching the database.
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from Open and from the outer steps. The DB timing is also
                // stopped here so that the log pairs with the Begin entry.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                // The two dots in this tag mark the outer catch and set its entries apart from the
                // single-dot tag of the insert-path catch.
                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()).. Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : ", 0, 1);
                // sSQLComm is still empty here when the failure came before any INSERT text was
                // built, as when Open failed, and it is never set in the stored-procedure path.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + sSQLComm, 0, 1);
                // This closes the timing log when the outer try fails. If the stopwatch was
                // already stopped on the success path, Stop has no effect.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();

                    string sFormattedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                // This result does not consult rowInserted.
                return false;
            }
        }
       
    }
}
