/*
 * Writes one row of the shared transfer table objDTtransfer into a SQL Server Catalog table,
 * either through the Catalog_Insert_SP procedure or through a parameterised INSERT assembled in
 * code, as the IsSPInsert field selects. For rows that carry a BBCatID, it also keeps a set of
 * shared chunk fields. It resets them, calls SelectFromBBCatalog before the insert, counts the
 * inserted row as one transferred chunk and reports through UpdateToBBCatalog. For split rows
 * (bSplit) the new catalog ID is captured and copied into the catID field. The strNpLog mode
 * decides which log lines are written, and every connection string that is logged first passes
 * through MaskCatalogConnectionPassword.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Net.Sockets;
using Dart.PowerTCP.Ftp;
using System.Data.Common;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace VelreVel
{
    /// <summary>
    /// Session transfers.
    /// </summary>
    public partial class SessionTransferLibrary
    {
		
        /// <summary>
        /// Writes one catalog row for the transfer row at index count of objDTtransfer, through
        /// Catalog_Insert_SP when IsSPInsert is set, or otherwise through an INSERT built here. The
        /// dt argument is only read for MST diagnostics. The method returns true when
        /// objDTtransfer has rows and the insert ran without an exception. It returns false when
        /// there are no rows, when the insert itself failed and was logged, or when an exception
        /// reaches the outer catch. When bSplit is set, the new catalog ID is left in catID.
        /// </summary>
        private bool InsertPrimaryCatalogforServerTransfer_SQL_Old(string sTransConnectionString, int count, int intFileID, DataTable dt)
        {
            // Set to true whenever the row has a non-empty Plugin, in either insert path. It is
            // then passed to every UpdateToBBCatalog call.
            bool cloudFlag = false;
            // Holds the new row's ID for split inserts until it is copied into catID near the end.
            // It stays 0 when no ID was obtained, whether the insert threw or the returned value
            // could not be converted.
            long catIDsp = 0;
            // Set only after ExecuteNonQuery or ExecuteScalar returns without throwing, and
            // regardless of how many rows were reported. A procedure that reports 0 affected rows
            // still leaves it true, while any throw before execution leaves it false.
            bool bInserted = false;
            // The stopwatch is started only in these log modes. Every exit below stops it under
            // the same mode test, so the start and stop conditions must stay in step.
            if (strNpLog == "True" || strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                // This Begin line is paired with the End line written at each of the three exits
                // under the same mode test, so a log in these modes always shows matching Begin
                // and End entries for a call that returns.
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => Begin.", 0, 0);
                // swTransDB is a shared field, not a local. Stopwatch.Start continues from the
                // current Elapsed value without resetting it, so the time logged at the end is the
                // total accumulated on this stopwatch, not necessarily the time of this call
                // alone.
                swTransDB.Start();
            }
            // Mode "Trans" logs the inputs here but, unlike "True" and the two DB modes, does not
            // start the stopwatch or write the Begin and End timing lines.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL().", 0, 1);
                // The connection string is logged only after masking, so the password text from
                // sTransConnectionString does not reach the log from this line even when the
                // string cannot be parsed, because the mask then gives an empty string.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> sTransConnectionString : " + MaskCatalogConnectionPassword(sTransConnectionString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> IsSPInsert : " + IsSPInsert, 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> count : " + count, 0, 1);
            }
            // MST logging tags each line with intFileID. Reading dt.Rows.Count is wrapped so that
            // a null dt cannot stop the insert.
            if (strNpLog == "MST")
            {
                // MST lines pass intFileID as a fourth argument to WriteLogFile, which none of the
                // other log modes in this method do.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> count : " + count, 0, 1, intFileID);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, intFileID);
                try
                {
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> dt.Rows.Count : " + dt.Rows.Count, 0, 1, intFileID);
                }
                catch { }
            }
            // Declared outside the try so the outer catch can log it. In the procedure path it
            // stays empty, so a failure there that reaches the outer catch logs a blank query.
            String Trans_SQL_Query = "";
            try
            {
                // The early return paths below run inside this using block, so the connection is
                // disposed on every exit.
                using (SqlConnection con = new SqlConnection(sTransConnectionString))
                {
                    // With a null or empty transfer table nothing is written, and the method
                    // returns false below.
                    if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                    {
                        // The connection is opened only after the row check, so an empty or null
                        // transfer table never opens one. A failure to open is not inside either
                        // per-path handler and goes to the outer catch, which returns false.
                        con.Open();
                        // Both branches read objDTtransfer.Rows[count]. If count is outside the
                        // table, the exception ends up in one of the catch blocks rather than
                        // being thrown to the caller.
                        if (IsSPInsert)
                        {
                            // This try covers parameter building, execution and the chunk
                            // bookkeeping. Any throw among them, including one from
                            // UpdateToBBCatalog after the row was stored, is logged here, and the
                            // method then goes on to close the connection and return bInserted.
                            try
                            {                               
                                // The procedure path writes its Start and End trace only in the
                                // four detailed modes. MST mode writes no procedure trace at all.
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                {
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") - Stored Procedure - Start", 0, 1);
                                }
                                long iSP_Result = 0;
                                // In this path every catalog value is passed as a string, apart
                                // from the two dates, Split and SplitCount. Conversion to the
                                // column types is left to the procedure.
                                SqlCommand cmdSP = new SqlCommand("Catalog_Insert_SP", con);
                                // With CommandType.StoredProcedure, SqlClient sends the parameters
                                // by name, so the order of the Add calls below does not have to
                                // match the procedure's declared order.
                                cmdSP.CommandType = CommandType.StoredProcedure;
                                // intCommandTimeOut is in seconds, as SqlCommand.CommandTimeout
                                // expects. A value of 0 means the command waits with no time
                                // limit.
                                cmdSP.CommandTimeout = intCommandTimeOut;

                                // The @ID output parameter receives the new catalog ID. It is read
                                // back only when bSplit is set.
                                SqlParameter param = new SqlParameter();
                                param.ParameterName = "@ID";
                                param.Size = 8;
                                param.Direction = ParameterDirection.Output;
                                cmdSP.Parameters.Add(param);

                                // Dates are normalised to "MM/dd/yyyy h:mm:ss tt". For example, a
                                // stored 2024-03-05 14:07:09 becomes "03/05/2024 2:07:09 PM". The
                                // parse uses the current culture, so a DateStamp the culture
                                // cannot read throws and no row is written.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["DateStamp"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_DateStamp", DateTime.ParseExact(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), "MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                                else
                                    cmdSP.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(objDTtransfer.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                // SetNameID is passed through as text with no numeric check on the
                                // client. The query path instead converts it with Convert.ToInt32
                                // and fails the row on non-numeric input.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["SetNameID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_SetNameID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_SetNameID", objDTtransfer.Rows[count]["SetNameID"].ToString());

                                // Only this path substitutes "001" for an empty Extension. The
                                // query path sends the empty text unchanged.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Extension"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Extension", "001");
                                else
                                    cmdSP.Parameters.AddWithValue("@_Extension", objDTtransfer.Rows[count]["Extension"].ToString());

                                // BBExtension takes the raw Extension value even when the "001"
                                // default was passed to the procedure. It is later handed to
                                // UpdateToBBCatalog.
                                BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();

                                // An empty File column gives an empty @_File even for BMR rows,
                                // because the StoreName rule is applied only inside the else
                                // branch below.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["File"].ToString()))
                                {
                                    cmdSP.Parameters.AddWithValue("@_File", "");
                                }
                                else
                                {

                                    // For BMR rows, File is built from the first two characters of
                                    // StoreName, not from the File column. "C_..." becomes
                                    // "C:.VHD". A StoreName shorter than two characters throws,
                                    // and the row is not inserted.
                                    if (isBMR)
                                    {
                                        String strFile;

                                        strFile = objDTtransfer.Rows[count]["StoreName"].ToString();
                                        // Worked example: StoreName "D_Backup" gives the prefix
                                        // "D_", which becomes "D:.VHD". A prefix without an
                                        // underscore, such as "Da", is passed unchanged. Replace
                                        // acts on every underscore in the prefix, so "__" would
                                        // give ":.VHD:.VHD".
                                        strFile = strFile.Substring(0, 2);
                                        if (strFile.Contains("_"))
                                        {
                                            strFile = strFile.Replace("_", ":.VHD");
                                        }
                                        cmdSP.Parameters.AddWithValue("@_File", strFile);

                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => File : " + strFile, 0, 1);
                                        }
                                    }
                                    else
                                    {
                                        cmdSP.Parameters.AddWithValue("@_File", objDTtransfer.Rows[count]["File"].ToString());
                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => File : " + objDTtransfer.Rows[count]["File"].ToString(), 0, 1);
                                        }
                                    }


                                }

                                // Both paths record Restore as zero for a new catalog row: the
                                // text "0" here and the int 0 in the query path.
                                cmdSP.Parameters.AddWithValue("@_Restore", "0");

                                // From here on most columns follow one pattern. An empty value
                                // becomes a fixed default, "0" or "", and anything else is passed
                                // as text for the procedure to convert.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Status"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Status", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_Status", objDTtransfer.Rows[count]["Status"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Attributes"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Attributes", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());

                                // The emptiness test is on the Filename column itself, so the BMR
                                // and Exchange substitutions below apply only when Filename has
                                // text. An empty Filename gives an empty @_Filename even for BMR
                                // or Exchange rows.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Filename"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Filename", "");
                                else
                                {
                                    // BMR rows use the same two-character StoreName rule for
                                    // Filename, but with a lower-case ".vhd", so File and Filename
                                    // differ only in case.
                                    if (isBMR)
                                    {
                                        String strFile;

                                        strFile = objDTtransfer.Rows[count]["StoreName"].ToString();
                                        // Worked example: StoreName "E_Vol" gives "E:.vhd" here,
                                        // while @_File above got "E:.VHD".
                                        strFile = strFile.Substring(0, 2);
                                        if (strFile.Contains("_"))
                                        {
                                            strFile = strFile.Replace("_", ":.vhd");
                                        }
                                        cmdSP.Parameters.AddWithValue("@_Filename", strFile);
                                    }
                                    else
                                    {
                                        // For Exchange Server rows, ExchFileName takes the place
                                        // of Filename when it is present.
                                        if (!String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) && objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                        {
                                            // An Exchange row with an empty ExchFileName falls
                                            // back to Filename, which is known to be non-empty in
                                            // this branch.
                                            if (!String.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                            {
                                                cmdSP.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                            }
                                            else
                                            {
                                                cmdSP.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                            }
                                        }
                                        else
                                            cmdSP.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                    }
                                }

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["StoreMethod"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_StoreMethod", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_StoreMethod", objDTtransfer.Rows[count]["StoreMethod"].ToString());

                                // StoreName is logged only in the four detailed modes. MST rows do
                                // not log it on this path, though the query path does.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["StoreName"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_StoreName", "");
                                else
                                {
                                    cmdSP.Parameters.AddWithValue("@_StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());
                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                    {
                                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => StoreName : " + objDTtransfer.Rows[count]["StoreName"].ToString(), 0, 1);
                                    }
                                }

                                // LongPathID is sent only in the procedure path. The INSERT column
                                // list in the query path has no LongPathID column, so this
                                // transfer value is not stored when IsSPInsert is false.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["LongPathID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_LongPathID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_LongPathID", objDTtransfer.Rows[count]["LongPathID"].ToString());

                                // OrigSize and PrepSize go as text with no numeric conversion on
                                // the client, while the query path converts both with
                                // Convert.ToInt64 before sending.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["OrigSize"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_OrigSize", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_OrigSize", objDTtransfer.Rows[count]["OrigSize"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PrepSize"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_PrepSize", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_PrepSize", objDTtransfer.Rows[count]["PrepSize"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PrepResult"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_PrepResult", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_PrepResult", objDTtransfer.Rows[count]["PrepResult"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["TrfResult"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_TrfResult", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_TrfResult", objDTtransfer.Rows[count]["TrfResult"].ToString());

                                // The procedure path defaults EncryptMethod to "1", while the
                                // query path below defaults it to 0. A row with no EncryptMethod
                                // is recorded differently depending on IsSPInsert.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["EncryptMethod"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_EncryptMethod", "1");
                                else
                                    cmdSP.Parameters.AddWithValue("@_EncryptMethod", objDTtransfer.Rows[count]["EncryptMethod"].ToString());

                                // An empty SubFolder becomes "/001" only in this path. The query
                                // path stores the empty text as is.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["SubFolder"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_SubFolder", "/001");
                                else
                                    cmdSP.Parameters.AddWithValue("@_SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Patch"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Patch", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_Patch", objDTtransfer.Rows[count]["Patch"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_PatchName", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["FullPFolder"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_FullPFolder", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());

                                // A non-empty Plugin both fills @_Plugin and sets cloudFlag.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Plugin", "");
                                else
                                {
                                    cloudFlag = true;
                                    cmdSP.Parameters.AddWithValue("@_Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                }


                                // An empty BackupLocation defaults to "1000" here, while the query
                                // path passes the column text unchanged, so the same empty value
                                // ends up stored as "" there.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["BackupLocation"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_BackupLocation", "1000");
                                else
                                    cmdSP.Parameters.AddWithValue("@_BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["DependentFolder"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_DependentFolder", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["DependentSN"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_DependentSN", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());

                                // The fallback formats Now with the current culture and parses it
                                // back with Convert.ToDateTime, also under the current culture.
                                // This drops fractional seconds and sends a DateTime, while a
                                // non-empty ModifiedDate is sent as formatted text.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["ModifiedDate"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                else
                                    cmdSP.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(objDTtransfer.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchResult"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_PatchResult", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_PatchResult", objDTtransfer.Rows[count]["PatchResult"].ToString());

                                // LPathID is sent as given and is read again below to decide
                                // FileIndex.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["LPathID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_LPathID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_LPathID", objDTtransfer.Rows[count]["LPathID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PartialPurge"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_PartialPurge", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());

                                // ProcessStage defaults to "4" only in this path. The query path
                                // passes the column text with no default, so an empty value is
                                // stored as "".
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["ProcessStage"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_ProcessStage", "4");
                                else
                                    cmdSP.Parameters.AddWithValue("@_ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());


                                // FileIndex rule: when LPathID is greater than 0, the index is 0.
                                // Otherwise it depends on the directory of Filename. A
                                // three-character directory such as "C:\" gives 2. Any other
                                // directory gives its length, so "C:\Data\Docs" gives 12. This
                                // path uses the untrimmed length, while the query path trims
                                // first.
                                int fileInx = 0;
                                // Any failure in this block sends FileIndex "0". This happens when
                                // FileInfo rejects an empty or invalid Filename, when LPathID is
                                // not an integer, or when DirectoryName is null so that fnm.Trim
                                // throws. @_FileIndex is added once, in the try or in the catch,
                                // because every throw comes before the add.
                                try
                                {
                                    // The column is read as "FileName". DataRow lookup by name
                                    // ignores case, so this reads the same column as "Filename".
                                    System.IO.FileInfo fi = new System.IO.FileInfo(objDTtransfer.Rows[count]["FileName"].ToString());
                                    // For "C:\Data\Docs\a.txt", DirectoryName is "C:\Data\Docs".
                                    // FileInfo resolves a relative name against the process's
                                    // current directory, so a bare "a.txt" gets the length of that
                                    // directory as its FileIndex.
                                    string fnm = fi.DirectoryName;
                                    if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                    {
                                        fileInx = 0; 
                                    }
                                    else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0) 
                                    {
                                        // fileInx takes the LPathID value itself when it is
                                        // positive. Only whether it is above 0 matters below.
                                        fileInx = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                    }
                                    else
                                    {
                                        fileInx = 0;
                                    }

                                    if (fileInx > 0) cmdSP.Parameters.AddWithValue("@_FileIndex", "0");
                                    else
                                    {
                                        if (fnm.Trim().Length == 3)
                                        {
                                            cmdSP.Parameters.AddWithValue("@_FileIndex", "2");
                                        }
                                        else
                                        {
                                            // The length is that of the full directory text, so
                                            // "C:\Data" gives "7" and "D:\a\b" gives "6".
                                            cmdSP.Parameters.AddWithValue("@_FileIndex", fnm.Length.ToString());
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    fileInx = 0;
                                    cmdSP.Parameters.AddWithValue("@_FileIndex", "0");
                                }
                                // When strVersion is empty, a fixed version string is recorded
                                // instead.
                                if (String.IsNullOrEmpty(strVersion))
                                    cmdSP.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                else
                                    cmdSP.Parameters.AddWithValue("@_FileVersion", strVersion);

                                // Convert.ToBoolean accepts only "True" or "False" text, in any
                                // case. A value such as "1" throws, and the row is not inserted.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_Split", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["BitBackupModule"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_BitBackupModule", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_BitBackupModule", objDTtransfer.Rows[count]["BitBackupModule"].ToString());

                                // SplitCount and Split are the only non-date columns this path
                                // converts on the client. A SplitCount that is not an integer
                                // throws FormatException from Convert.ToInt32, and the row is not
                                // inserted.
                                if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                    cmdSP.Parameters.AddWithValue("@_SplitCount", 0);
                                else
                                    cmdSP.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));

                                // An empty CloudBackupLocation is sent as a string of thirty
                                // zeros.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["CloudBackupLocation"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                else
                                    cmdSP.Parameters.AddWithValue("@_CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());

                                // The four store IDs S3ID, ODID, GDID and DBXID all default to "0"
                                // here. The two drive file IDs below default to "".
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["S3ID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_S3ID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_S3ID", objDTtransfer.Rows[count]["S3ID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["ODID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_ODID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_ODID", objDTtransfer.Rows[count]["ODID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["GDID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_GDID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_GDID", objDTtransfer.Rows[count]["GDID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["DBXID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_DBXID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_DBXID", objDTtransfer.Rows[count]["DBXID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveFileID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_OneDriveFileID", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());

                                // BBCatID is sent as text here and read again as a number for the
                                // chunk bookkeeping. A non-numeric BBCatID passes this line but
                                // then throws at Convert.ToInt64 before execution, so the row is
                                // not inserted.
                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_BBCatID", "0");
                                else
                                    cmdSP.Parameters.AddWithValue("@_BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());

                                if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                    cmdSP.Parameters.AddWithValue("@_OneDriveDownloadFileID", "");
                                else
                                    cmdSP.Parameters.AddWithValue("@_OneDriveDownloadFileID", objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString());
                               
                                // The chunk counters are shared fields. They are reset here so
                                // that values from the previous row cannot carry into this one
                                // before SelectFromBBCatalog runs for a row with a BBCatID.
                                BBCatID = 0;
                                TotalChunckCount = 0;
                                TotalChunckTransferCount = 0;
                                BBOrigName = "";
                                // A DBNull or empty BBCatID counts as 0, which skips all chunk
                                // bookkeeping for the row.
                                BBCatID = string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);
                                // SelectFromBBCatalog is called before the insert, while this row
                                // is not yet in Catalog. If it does not set the chunk fields, they
                                // keep the zeros assigned just above.
                                if (BBCatID > 0)
                                {
                                    SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                }
                                // Executions through the same instance are serialised here, so
                                // concurrent transfers do not interleave their use of the shared
                                // chunk fields.
                                lock (this)
                                {
                                    // Only ExecuteNonQuery runs inside the lock here. The field
                                    // resets above and the counter updates below run outside it,
                                    // unlike the query path, where the bookkeeping is inside the
                                    // lock as well.
                                    iSP_Result = cmdSP.ExecuteNonQuery();
                                }
                                // Set straight after execution and before the bookkeeping, so an
                                // exception thrown later by UpdateToBBCatalog is caught and logged
                                // but the method still returns true.
                                bInserted = true;
                                // Chunk bookkeeping runs only when the procedure reports affected
                                // rows. If it runs with SET NOCOUNT ON, the result is -1, which
                                // still counts as non-zero.
                                if (iSP_Result != 0)
                                {
                                    // Each inserted row counts as one transferred chunk. When
                                    // BBCatIDStatus is 1 and the count reaches TotalChunckCount,
                                    // UpdateToBBCatalog is called twice: first with (false, true),
                                    // then with (true, false). That order is kept in both insert
                                    // paths.
                                    if (BBCatID > 0) 
                                    {
                                        // Worked example: if TotalChunckCount is 3 and
                                        // TotalChunckTransferCount is 2 after SelectFromBBCatalog,
                                        // this row makes the count 3, equal to the total, so with
                                        // BBCatIDStatus 1 both final calls run. If the count was
                                        // 1, it becomes 2 and only the (false, false) update runs.
                                        TotalChunckTransferCount = TotalChunckTransferCount + 1;
                                        if (BBCatIDStatus == 1)
                                        {
                                            if (TotalChunckCount == TotalChunckTransferCount)
                                            {
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, cloudFlag);
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, cloudFlag);
                                            }
                                            else
                                            {
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, cloudFlag);
                                            }
                                        }
                                        else
                                        {
                                            // Any BBCatIDStatus other than 1 always takes the
                                            // (false, false) update, even when the transferred
                                            // count equals the total.
                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, cloudFlag);
                                        }
                                    }
                                }
                                
                                // Under bSplit, the new ID comes from the output parameter. If
                                // that value cannot be converted, catIDsp stays 0.
                                if (bSplit)
                                {
                                    try
                                    {
                                        // param.Value is read only after execution has completed.
                                        // A DBNull output makes Convert.ToInt64 throw an
                                        // InvalidCastException, which the empty catch absorbs,
                                        // leaving catIDsp at 0.
                                        catIDsp = Convert.ToInt64(param.Value);
                                    }
                                    catch (Exception) { }
                                }
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                {
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") - Stored Procedure - Result: " + iSP_Result, 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") - Stored Procedure - End", 0, 1);
                                }                                                              
                                // cmdSP is not in a using block, and this Dispose runs only when
                                // nothing above threw.
                                cmdSP.Dispose();
                            }
                            catch (Exception ex)
                            {
                                // Every failure is logged. Only messages containing one of these
                                // three phrases, matched without regard to case, are also written
                                // to the session information through
                                // WriteBackupErrorinSessioninfo.
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // sTrans_DBError keeps only the latest matching message.
                                    // Messages without any of the three phrases leave it
                                    // unchanged.
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                // This line is written without any strNpLog test, so in this
                                // method it is reached in every log mode.
                                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()) Stored Procedure SQL Ex: " + ex.Message.ToString(), 0, 0);
                            }
                            finally 
                            {
                            }
                        }
                        else
                        {
                            // The column list and the VALUES list are built in parallel. PatchName
                            // and Plugin are included only when non-empty, and the parameters for
                            // them are added only under the same tests. All three places must
                            // change together or the column and value counts will no longer match.
                            Trans_SQL_Query = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";

                            // Reading PatchName here is outside the command's try block, so a
                            // missing column or an out-of-range count fails into the outer catch.
                            // That catch logs the partly built query and returns false.
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            { }
                            else
                            {
                                // Worked example: a row with PatchName "p1" and no Plugin gives a
                                // column list that reads ...[Patch], [PatchName], [FullPFolder],
                                // [BackupLocation]... and values that read ...@Patch, @PatchName,
                                // @FullPFolder, @BackupLocation....
                                Trans_SQL_Query = Trans_SQL_Query + "[PatchName], ";
                            }

                            Trans_SQL_Query = Trans_SQL_Query + "[FullPFolder], ";
                            // cloudFlag is set while the column list is being built, so it is
                            // already true before the insert runs and stays true even if the
                            // insert later fails.
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            { }
                            else
                            {
                                cloudFlag = true;
                                Trans_SQL_Query = Trans_SQL_Query + "[Plugin], ";
                            }
                            // The fixed part has 17 columns before FullPFolder and 22 after it. A
                            // row has 40 columns with neither optional column, and 42 with both
                            // PatchName and Plugin, and the VALUES list below must have the same
                            // count.
                            Trans_SQL_Query = Trans_SQL_Query + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [DBXID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID], [OneDriveDownloadFileID])";

                            // Every placeholder in VALUES needs a matching AddWithValue in the try
                            // block below. A placeholder with no parameter makes SQL Server reject
                            // the command when it is executed.
                            Trans_SQL_Query = Trans_SQL_Query + " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";

                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            { }
                            else
                            {
                                Trans_SQL_Query = Trans_SQL_Query + "@PatchName, ";
                            }

                            Trans_SQL_Query = Trans_SQL_Query + "@FullPFolder, ";
                            if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            { }
                            else
                            {
                                Trans_SQL_Query = Trans_SQL_Query + "@Plugin, ";
                            }
                            // Under bSplit, SCOPE_IDENTITY() is appended so that ExecuteScalar can
                            // return the ID of the row just inserted in this scope.
                            if (bSplit)
                                Trans_SQL_Query = Trans_SQL_Query + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID);SELECT SCOPE_IDENTITY();";
                            else
                                Trans_SQL_Query = Trans_SQL_Query + "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @DBXID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID, @OneDriveDownloadFileID)";

                            // The query is logged with placeholders, not values, so no row data
                            // appears in this line.
                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> query : " + Trans_SQL_Query, 0, 1);
                            }
                            if (strNpLog == "MST")
                            {
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> query : " + Trans_SQL_Query, 0, 1, intFileID);
                            }

                            using (SqlCommand cmd = new SqlCommand(Trans_SQL_Query, con))
                            {
                                // Unlike the procedure path, this try starts only after the query
                                // text has been built and logged.
                                try
                                {

                                    // Unlike the procedure path, there is no fallback for an empty
                                    // DateStamp. An empty or unparsable value throws, and the
                                    // insert is only logged.
                                    cmd.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(objDTtransfer.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    // This path converts the numeric columns on the client with
                                    // Convert.ToInt32 or Convert.ToInt64. A non-numeric value
                                    // throws here, and the row is skipped with a log entry, where
                                    // the procedure path would pass the text on.
                                    if (objDTtransfer.Rows[count]["SetNameID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@SetNameID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"].ToString()));
                                    }
                                    // Extension is passed unchanged, so an empty Extension is
                                    // stored as empty text in this path.
                                    cmd.Parameters.AddWithValue("@Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                    BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();
                                    // BMR rows get "X:.VHD" built from the first two characters of
                                    // StoreName, as in the procedure path.
                                    if (isBMR)
                                    {
                                        String strFile;

                                        // Unlike the procedure path, this BMR rule runs even when
                                        // the File column is empty, because nothing tests File for
                                        // emptiness first. An empty or one-character StoreName
                                        // still throws in Substring.
                                        strFile = objDTtransfer.Rows[count]["StoreName"].ToString();
                                        strFile = strFile.Substring(0, 2);
                                        if (strFile.Contains("_"))
                                        {
                                            strFile = strFile.Replace("_", ":.VHD");
                                        }
                                        cmd.Parameters.AddWithValue("@File", strFile);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@File", objDTtransfer.Rows[count]["File"].ToString());
                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> File : " + objDTtransfer.Rows[count]["File"].ToString(), 0, 1);
                                        }
                                        if (strNpLog == "MST")
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> File : " + objDTtransfer.Rows[count]["File"].ToString(), 0, 1, intFileID);
                                            try
                                            {
                                                // Diagnostics only. A dt that is null or shorter
                                                // than count is ignored.
                                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> dt-File : " + dt.Rows[count]["File"].ToString(), 0, 1, intFileID);
                                            }
                                            catch { }
                                        }
                                    }

                                    cmd.Parameters.AddWithValue("@Restore", 0);
                                    if (objDTtransfer.Rows[count]["Status"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@Status", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(objDTtransfer.Rows[count]["Status"].ToString()));
                                    }
                                    // Attributes is taken as text with no default. A DBNull
                                    // becomes "" through ToString.
                                    cmd.Parameters.AddWithValue("@Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());
                                    // In this path the Exchange test is made before the BMR test,
                                    // which is the reverse of the procedure path. The result
                                    // differs only for a BMR row whose Plugin is "Exchange
                                    // Server".
                                    if (!String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) && objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                    {
                                        if (!String.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                        {
                                            cmd.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                        }
                                        else
                                        {
                                            cmd.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                    }
                                    else
                                    {
                                        // The lower-case ".vhd" rule also runs here when Filename
                                        // is empty, unlike the procedure path, which tests
                                        // Filename first.
                                        if (isBMR)
                                        {
                                            String strFile;

                                            strFile = objDTtransfer.Rows[count]["StoreName"].ToString();
                                            strFile = strFile.Substring(0, 2);
                                            if (strFile.Contains("_"))
                                            {
                                                strFile = strFile.Replace("_", ":.vhd");
                                            }
                                            cmd.Parameters.AddWithValue("@Filename", strFile);
                                        }
                                        else
                                        {
                                            cmd.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                    }

                                    if (objDTtransfer.Rows[count]["StoreMethod"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@StoreMethod", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objDTtransfer.Rows[count]["StoreMethod"].ToString()));
                                    }
                                    // StoreName goes in unchanged, even for BMR rows, whose File
                                    // and Filename were derived from its first two characters
                                    // above.
                                    cmd.Parameters.AddWithValue("@StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());
                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "DB" || strNpLog == "DB-Trans")
                                    {
                                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> StoreName : " + objDTtransfer.Rows[count]["StoreName"].ToString(), 0, 1);
                                    }
                                    if (strNpLog == "MST")
                                    {
                                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> StoreName : " + objDTtransfer.Rows[count]["StoreName"].ToString(), 0, 1, intFileID);
                                        try
                                        {
                                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") --> dt-StoreName : " + dt.Rows[count]["StoreName"].ToString(), 0, 1, intFileID);
                                        }
                                        catch { }
                                    }
                                    if (objDTtransfer.Rows[count]["OrigSize"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@OrigSize", 0);
                                    }
                                    else
                                    {
                                        // Sizes are converted to long so that files larger than
                                        // the int range are kept.
                                        cmd.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objDTtransfer.Rows[count]["OrigSize"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["PrepSize"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@PrepSize", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objDTtransfer.Rows[count]["PrepSize"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["PrepResult"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@PrepResult", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objDTtransfer.Rows[count]["PrepResult"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["TrfResult"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@TrfResult", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objDTtransfer.Rows[count]["TrfResult"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["EncryptMethod"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@EncryptMethod", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objDTtransfer.Rows[count]["EncryptMethod"].ToString()));
                                    }
                                    cmd.Parameters.AddWithValue("@SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());
                                    if (objDTtransfer.Rows[count]["Patch"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@Patch", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@Patch", Convert.ToInt32(objDTtransfer.Rows[count]["Patch"].ToString()));
                                    }

                                    if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                    { }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());
                                    }
                                    cmd.Parameters.AddWithValue("@FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());

                                    if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                    { }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                    }

                                    // BackupLocation, DependentFolder and DependentSN go in as
                                    // text with no defaults, so empty values are stored as empty
                                    // strings.
                                    cmd.Parameters.AddWithValue("@BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());
                                    cmd.Parameters.AddWithValue("@DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                    cmd.Parameters.AddWithValue("@DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());
                                    // ModifiedDate also has no empty fallback here, and is
                                    // reformatted like DateStamp.
                                    cmd.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(objDTtransfer.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    if (objDTtransfer.Rows[count]["PatchResult"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@PatchResult", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objDTtransfer.Rows[count]["PatchResult"].ToString()));
                                    }
                                    if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@LPathID", 0);
                                    }
                                    else
                                    {
                                        // A non-integer LPathID throws here, and the row is not
                                        // inserted.
                                        cmd.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()));
                                    }
                                    // PartialPurge and ProcessStage go in as text with no
                                    // client-side default.
                                    cmd.Parameters.AddWithValue("@PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());
                                    cmd.Parameters.AddWithValue("@ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());

                                    //get dir separators to determine fileindex (level on clientOS)
                                    int fileInx = 0;
                                    // A Filename that FileInfo rejects, or one with no
                                    // directory, gives FileIndex 0 as in the procedure path, and
                                    // the row is still inserted.
                                    string fnm = null;
                                    // fnm stays null either when FileInfo throws or when it has no
                                    // directory part. Both cases lead to FileIndex 0 below.
                                    try { fnm = new System.IO.FileInfo(objDTtransfer.Rows[count]["FileName"].ToString()).DirectoryName; }
                                    catch (Exception) { }
                                    try
                                    {
                                        if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                        {
                                            fileInx = 0;
                                        }
                                        else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0) //bitlongpath, top level            
                                        {
                                            fileInx = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            fileInx = 0;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // This failure is logged at level 1 without the MST fourth
                                        // argument, and it leaves fileInx at 0, so FileIndex is
                                        // then decided by fnm.
                                        WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ")(LPathID)). Ex -- " + ex.Message.ToString(), 0, 1);
                                        fileInx = 0;
                                    }

                                    // This follows the same FileIndex rule as the procedure path,
                                    // except that the directory name is trimmed before its length
                                    // is taken.
                                    if (fileInx > 0 || fnm == null) cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(0));
                                    else
                                    {
                                        // Worked example: "C:\" has length 3 and gives 2, and
                                        // "C:\Data" gives 7 in both paths. The two paths differ
                                        // only when DirectoryName has leading or trailing white
                                        // space.
                                        if (fnm.Trim().Length == 3)
                                        {
                                            cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(2));
                                        }
                                        else
                                        {
                                            cmd.Parameters.AddWithValue("@FileIndex", Convert.ToInt32(fnm.Trim().Length.ToString()));
                                        }
                                    }
                                    // No version fallback applies here. An empty strVersion is
                                    // stored as is.
                                    cmd.Parameters.AddWithValue("@FileVersion", strVersion);
                                    // @Split gets the text "0" when the column is empty but a bool
                                    // otherwise, so the parameter's type differs between the two
                                    // cases. The procedure path does the same.
                                    if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                        cmd.Parameters.AddWithValue("@Split", "0");
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["BitBackupModule"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@BitBackupModule", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(objDTtransfer.Rows[count]["BitBackupModule"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                        cmd.Parameters.AddWithValue("@SplitCount", 0);
                                    else
                                        cmd.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));

                                    // The thirty-zero default for CloudBackupLocation applies only
                                    // in the procedure path. Here an empty value is stored as
                                    // empty text.
                                    cmd.Parameters.AddWithValue("@CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());

                                    if (objDTtransfer.Rows[count]["S3ID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@S3ID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@S3ID", Convert.ToInt32(objDTtransfer.Rows[count]["S3ID"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["ODID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@ODID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@ODID", Convert.ToInt32(objDTtransfer.Rows[count]["ODID"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["GDID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@GDID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@GDID", Convert.ToInt32(objDTtransfer.Rows[count]["GDID"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["DBXID"].ToString() == "")
                                    {
                                        cmd.Parameters.AddWithValue("@DBXID", 0);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@DBXID", Convert.ToInt32(objDTtransfer.Rows[count]["DBXID"].ToString()));
                                    }

                                    // Unlike the procedure path, these two IDs are passed without
                                    // an emptiness test. Because DBNull.ToString() is "", the
                                    // stored value is the same empty text in both paths.
                                    cmd.Parameters.AddWithValue("@OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());
                                    cmd.Parameters.AddWithValue("@GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());

                                    // BBCatID and OneDriveDownloadFileID use the same defaults as
                                    // the procedure path, "0" and "".
                                    if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                        cmd.Parameters.AddWithValue("@BBCatID", "0");
                                    else
                                        cmd.Parameters.AddWithValue("@BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());

                                    if (String.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString()))
                                        cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", "");
                                    else
                                        cmd.Parameters.AddWithValue("@OneDriveDownloadFileID", objDTtransfer.Rows[count]["OneDriveDownloadFileID"].ToString());

                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";
                                    // The counters are reset and reloaded as in the procedure
                                    // path, before the insert is executed.
                                    BBCatID = string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()) ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);
                                    if (BBCatID > 0)
                                    {
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }
                                    // iQry_Result stays 0 if execution throws, so a failed insert
                                    // counts no chunk.
                                    int iQry_Result = 0;
                                    // Here the lock covers execution, the chunk counters and the
                                    // UpdateToBBCatalog calls, so other callers that lock this
                                    // instance cannot run between the insert and its bookkeeping.
                                    lock (this)
                                    {
                                        cmd.CommandTimeout = intCommandTimeOut;
                                        // With bSplit, ExecuteScalar is used and a completed insert
                                        // sets iQry_Result to 1, so the chunk bookkeeping below
                                        // also runs for split rows in this path.
                                        if (bSplit)
                                        {
                                            // ExecuteScalar returns the first column of the first
                                            // row the batch produces. The INSERT produces no rows,
                                            // so this is the SCOPE_IDENTITY value, which SQL
                                            // Server returns as a numeric type. A DBNull result
                                            // throws in Convert.ToInt64 after the row is stored,
                                            // and bInserted then stays false.
                                            catIDsp = Convert.ToInt64(cmd.ExecuteScalar());
                                            iQry_Result = 1;
                                        }
                                        else
                                            iQry_Result = cmd.ExecuteNonQuery();
                                        // As in the procedure path, this is set before the
                                        // bookkeeping, so a later throw from UpdateToBBCatalog
                                        // still lets the method return true.
                                        bInserted = true;

                                        // Without bSplit, a plain INSERT reports 1 affected row,
                                        // which triggers the chunk count update for rows with a
                                        // BBCatID.
                                        if (iQry_Result != 0)
                                        {
                                            if (BBCatID > 0)
                                            {
                                                TotalChunckTransferCount = TotalChunckTransferCount + 1;
                                                if (BBCatIDStatus == 1)
                                                {
                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, cloudFlag);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, cloudFlag);
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, cloudFlag);
                                                    }
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, cloudFlag);
                                                }
                                            }
                                        }
                                    }
                                    // cmd is also disposed when its using block ends, so on
                                    // success Dispose runs twice: once here and once on leaving
                                    // the block.
                                    cmd.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    // Same three-phrase filter as the procedure path. The
                                    // connection string is logged only through
                                    // MaskCatalogConnectionPassword.
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : " + MaskCatalogConnectionPassword(sTransConnectionString), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + Trans_SQL_Query, 0, 1);
                                }
                            }
                        }
                        // A failure while closing is logged on its own and does not change the
                        // result.
                        try
                        {
                            // The using block at the top disposes con again when it exits, so this
                            // Close and Dispose come before that final disposal.
                            con.Close();
                            con.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(con.Close)). Exx -- " + ex.Message.ToString(), 0, 1);
                        }
                        try
                        {
                            // catID is overwritten only for split rows. catIDsp may still be 0 if
                            // the insert failed.
                            if (bSplit)
                            {
                                // For a row that is not split, catID keeps whatever value it had
                                // before this call.
                                catID = catIDsp;
                            }
                        }
                        catch (Exception) { }
                        if (strNpLog == "True" || strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            String formattedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => swTransDB : " + formattedTime, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }
                        // true means that the row was stored.
                        return bInserted;
                    }
                    // Reached only when objDTtransfer is null or has no rows, because the branch
                    // above ends in a return or throws to the outer catch. The connection was
                    // never opened on this path.
                    if (strNpLog == "True" || strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        String formattedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => swTransDB : " + formattedTime, 0, 0);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-path try blocks, such as con.Open. This
                // path returns false.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                // Trans_SQL_Query is empty here unless the query path had started building it, in
                // which case the partial or full text is logged on the line after the connection
                // string.
                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()).. Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : " + MaskCatalogConnectionPassword(sTransConnectionString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + Trans_SQL_Query, 0, 1);
                if (strNpLog == "True" || strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String formattedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => swTransDB : " + formattedTime, 0, 0);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL(" + intFileID + ") => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the connection string with any password replaced by "****", for logging. For
        /// example, "Server=s;User ID=u;Password=p" becomes "...Password=****". A null string is
        /// treated as empty. A string the builder cannot parse gives "", so the unmasked text is
        /// never returned.
        /// </summary>
        private static string MaskCatalogConnectionPassword(string connectionString)
        {
            try
            {
                // The builder maps synonyms such as "PWD" onto the same Password property, so
                // either spelling is masked. A null input is parsed as an empty string and yields
                // an empty result.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString ?? "");
                // With no password, the string is still returned in the builder's form, so
                // "Server=s;Integrated Security=true" comes back as "Data Source=s;Integrated
                // Security=True".
                if (!String.IsNullOrEmpty(builder.Password))
                    builder.Password = "****";
                // The builder rewrites the string in its own canonical form, so keyword spelling
                // and order can differ from the input.
                return builder.ConnectionString;
            }
            catch
            {
                // An unknown keyword such as "Foo=1", or malformed text, makes the builder throw,
                // and the empty string is returned in place of the input.
                return "";
            }
        }
    }
}
