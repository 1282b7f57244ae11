/*
 * Writes one row of a DataTable into the Catalog table over the shared OleDb connection
 * oleDB_Main. It uses either the Catalog_Insert_SP stored procedure or an INSERT statement built
 * as text, chosen by intDBType and IsSPInsert. Each path replaces empty column values with
 * defaults, derives a FileIndex from the row's file name and LPathID, and executes one command.
 * For rows flagged Split, the new catalog id comes from an output parameter, from SCOPE_IDENTITY()
 * or from GetCatalogID_SPLIT, and is stored in rbCompress.xzip.catid. The strNpLog mode decides
 * whether the call is timed with swPrepDB, logged column by column, or neither.
 */
using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using rbCompress;
using rbTransferPlugins;
using System.Diagnostics;
using System.Globalization;
using Microsoft.VisualBasic;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
    /// <summary>
    /// Returns true only when the insert reports success. The stored-procedure path needs a nonzero
    /// result and the text path a positive one. count is the index of the row in objDT that is
    /// written. A row index out of range, a failed conversion or a database error is logged and
    /// makes the method return false; the exception is not rethrown.
    /// </summary>
    private bool InsertPrimaryCatalogforTransBatch(DataTable objDT, int count)
        {
            // Starts false and is set true only after a command has run and returned a qualifying
            // result, so every early failure leaves the method returning false.
            bool blnRes = false;

            // The DB, DB-PrepComp and DB-Prep modes turn on begin and end logging and stopwatch
            // timing for this call. The stopwatch is stopped in the matching block just before the
            // return.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling InsertPrimaryCatalogforTransBatch() => Begin.", 0, 1);
                // Stopwatch.Start resumes from the value swPrepDB already holds, and this method
                // never resets it, so the elapsed time it logs is whatever has built up in the
                // stopwatch.
                swPrepDB.Start();
            }

            // Holds the rows-affected count from ExecuteNonQuery. For a split row on the text path
            // with intDBType 1, it holds the new identity returned by ExecuteScalar instead.
            long lRes = 0;

            // Set true when the row's Split column reads as true. A split row makes the method
            // capture the new catalog id and publish it to rbCompress.xzip.catid.
            bool split_catID = false;
            // Created here but used only by the stored-procedure path, where it is added as the
            // output parameter and read back after execution.
            OleDbParameter paramCaId = new OleDbParameter();
            // Stays 0 when the output parameter cannot be converted, for example when it comes
            // back as DBNull.
            long cat_id = 0;

            try
            {
                // Convert.ToBoolean throws InvalidCastException on DBNull and FormatException on a
                // string other than True or False. The empty catch turns both cases, and a row
                // index out of range, into "not split".
                if (Convert.ToBoolean(objDT.Rows[count]["Split"]))
                {
                    split_catID = true;
                }
            }
            catch (Exception)
            { }

            // Prep, PrepP and True are a separate set of modes from the timing modes above. They
            // enable the step-by-step debug lines, including a per-column trace of the values
            // written on the text path.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Start", 3, 2);
            }

            try
            {
                // oleDB_Main is shared and is closed and disposed at the end of each path, so a
                // later call normally finds it not open and goes through
                // Initiate_MainDB_Connection again.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception Ex)
            {
                // Only these three message fragments, compared in lower case, are recorded in
                // sPrep_DBError and passed to WriteBackupErrorinSessioninfo. Every other error is
                // only logged. The same test is repeated in each catch of this method.
                if (Ex.Message.ToString().ToLower().Contains("system resource exceeded") || Ex.Message.ToString().ToLower().Contains("unspecified error") || Ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = Ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                // A failure to open the connection does not stop the method. The command below
                // then runs on a connection that is not open, fails, and is handled by its own
                // catch.
                clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) Initiate_MainDB_Connection Ex: " + Ex.Message.ToString(), 0, 1);
            }

            try
            {
                // The stored procedure is used only when intDBType is 1 and IsSPInsert is set.
                // Every other combination, including intDBType 1 without IsSPInsert, builds the
                // INSERT text in the else branch.
                if (intDBType == 1 && IsSPInsert)
                {
                    try
                    {
                        clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() - Stored Procedure - Start", 3, 2);

                        // The command takes its timeout from intCommandTimeOut. Each parameter
                        // below is added in a fixed sequence, and the values are converted to
                        // strings unless a date or Split flag needs another type.
                        OleDbCommand dbCommand = new OleDbCommand("Catalog_Insert_SP", oleDB_Main);
                        dbCommand.CommandType = CommandType.StoredProcedure;
                        dbCommand.CommandTimeout = intCommandTimeOut;

                        // Added first as an output parameter of size 8. After ExecuteNonQuery it
                        // carries the id that the procedure reports, and that value is read only
                        // for split rows.
                        paramCaId.ParameterName = "@ID";
                        paramCaId.Size = 8;
                        paramCaId.Direction = ParameterDirection.Output;
                        // OleDb binds parameters by position, so the order of the Add calls in
                        // this block has to stay aligned with the parameter list of
                        // Catalog_Insert_SP when a column is added or moved.
                        dbCommand.Parameters.Add(paramCaId);

                        // A DBNull cell gives an empty string from ToString, so each IsNullOrEmpty
                        // test in this block treats DBNull and empty text the same way and
                        // substitutes the default.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["DateStamp"].ToString()))
                        {
                            // Formats the current time in invariant culture with the
                            // month/day/year, 12-hour pattern and parses it back. The value passed
                            // is a DateTime with fractional seconds dropped.
                            dbCommand.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // A stored DateStamp is parsed with the current culture and passed as
                            // a string in the invariant month/day/year, 12-hour form. A value that
                            // cannot be parsed throws and is handled by the catch of this block.
                            dbCommand.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                        }
                        // From here on each column follows the same rule: an empty or DBNull cell
                        // is replaced by a fixed default, and any other value is passed as its
                        // string form without checking.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["SetNameID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_SetNameID", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_SetNameID", objDT.Rows[count]["SetNameID"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["Extension"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Extension", "001");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Extension", objDT.Rows[count]["Extension"].ToString());
                        }

                        // An empty File cell is passed as an empty string even for ISBMR rows. The
                        // ISBMR substitution below applies only when File is not empty.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["File"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_File", "");
                        }
                        else if (ISBMR)
                        {
                            // For ISBMR rows the File value is built from StoreName instead of the
                            // File column. Its first two characters are taken, and an underscore
                            // in them is replaced by a drive-colon and VHD suffix. For example, a
                            // StoreName that begins with "C_" gives "C:.VHD".
                            string BMRFileName = objDT.Rows[count]["StoreName"].ToString();
                            // Substring(0, 2) throws when StoreName is shorter than two
                            // characters. The exception is handled by the catch of this block, and
                            // no row is inserted.
                            BMRFileName = BMRFileName.Substring(0, 2);
                            if (BMRFileName.Contains("_"))
                            {
                                BMRFileName = BMRFileName.Replace("_", ":.VHD");
                            }
                            dbCommand.Parameters.AddWithValue("@_File", BMRFileName);
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_File", objDT.Rows[count]["File"].ToString());
                        }

                        // Restore is always written as 0, whatever the row holds.
                        dbCommand.Parameters.AddWithValue("@_Restore", "0");

                        if (string.IsNullOrEmpty(objDT.Rows[count]["Status"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Status", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Status", objDT.Rows[count]["Status"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["Attributes"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Attributes", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Attributes", objDT.Rows[count]["Attributes"].ToString());
                        }

                        // For the plugin named in this literal, ExchFileName is used when it is
                        // present and Filename otherwise. This test comes before the empty and
                        // ISBMR checks, so for that plugin an empty Filename is passed through as
                        // it is and no ISBMR substitution happens.
                        if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()) && objDT.Rows[count]["Plugin"].ToString() == "Exchange Server")
                        {
                            if (!string.IsNullOrEmpty(objDT.Rows[count]["ExchFileName"].ToString()))
                            {
                                dbCommand.Parameters.AddWithValue("@_Filename", objDT.Rows[count]["ExchFileName"].ToString());
                            }
                            else
                            {
                                dbCommand.Parameters.AddWithValue("@_Filename", objDT.Rows[count]["Filename"].ToString());
                            }
                        }
                        else if (string.IsNullOrEmpty(objDT.Rows[count]["Filename"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Filename", "");
                        }
                        else if (ISBMR)
                        {
                            // Same derivation from StoreName as for @_File above, but with a
                            // lower-case suffix, so a StoreName that begins with "C_" gives
                            // "C:.vhd" here.
                            string BMRFileName = objDT.Rows[count]["StoreName"].ToString();
                            BMRFileName = BMRFileName.Substring(0, 2);
                            if (BMRFileName.Contains("_"))
                            {
                                BMRFileName = BMRFileName.Replace("_", ":.vhd");
                            }
                            dbCommand.Parameters.AddWithValue("@_Filename", BMRFileName);
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Filename", objDT.Rows[count]["Filename"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["StoreMethod"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_StoreMethod", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_StoreMethod", objDT.Rows[count]["StoreMethod"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["StoreName"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_StoreName", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_StoreName", objDT.Rows[count]["StoreName"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["LongPathID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_LongPathID", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_LongPathID", objDT.Rows[count]["LongPathID"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["OrigSize"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_OrigSize", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_OrigSize", objDT.Rows[count]["OrigSize"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["PrepSize"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_PrepSize", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_PrepSize", objDT.Rows[count]["PrepSize"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["PrepResult"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_PrepResult", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_PrepResult", objDT.Rows[count]["PrepResult"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["TrfResult"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_TrfResult", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_TrfResult", objDT.Rows[count]["TrfResult"].ToString());
                        }

                        // An empty EncryptMethod becomes "1" on this path, while the text path
                        // writes 0 for the same empty cell. Check both branches when changing
                        // either default.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["EncryptMethod"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_EncryptMethod", "1");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_EncryptMethod", objDT.Rows[count]["EncryptMethod"].ToString());
                        }

                        // An empty SubFolder gets "/001" here, while the text path writes the cell
                        // as it is, which gives an empty literal.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["SubFolder"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_SubFolder", "/001");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_SubFolder", objDT.Rows[count]["SubFolder"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["Patch"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Patch", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Patch", objDT.Rows[count]["Patch"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_PatchName", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_PatchName", objDT.Rows[count]["PatchName"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["FullPFolder"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_FullPFolder", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_FullPFolder", objDT.Rows[count]["FullPFolder"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Plugin", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Plugin", objDT.Rows[count]["Plugin"].ToString());
                        }

                        // The "1000" default applies only on this path. The text path quotes
                        // BackupLocation as it is, so an empty cell is written as an empty string
                        // there.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["BackupLocation"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_BackupLocation", "1000");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_BackupLocation", objDT.Rows[count]["BackupLocation"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["DependentFolder"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_DependentFolder", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_DependentFolder", objDT.Rows[count]["DependentFolder"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["DependentSN"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_DependentSN", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_DependentSN", objDT.Rows[count]["DependentSN"].ToString());
                        }

                        // ModifiedDate follows the same rule as DateStamp: the current time as a
                        // DateTime when empty, otherwise the parsed value re-formatted as an
                        // invariant string.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["ModifiedDate"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["PatchResult"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_PatchResult", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_PatchResult", objDT.Rows[count]["PatchResult"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["LPathID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_LPathID", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_LPathID", objDT.Rows[count]["LPathID"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["PartialPurge"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_PartialPurge", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_PartialPurge", objDT.Rows[count]["PartialPurge"].ToString());
                        }

                        // The "4" default for ProcessStage is used only here. The text path writes
                        // an empty ProcessStage as an empty quoted string.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["ProcessStage"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_ProcessStage", "4");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_ProcessStage", objDT.Rows[count]["ProcessStage"].ToString());
                        }

                        // Reset to 0 by the catch below, so any failure in the FileIndex
                        // derivation ends in a FileIndex of "0".
                        Int32 lPathId = 0;

                        // First check whether LPATHID is old or new and set FILEINDEX accordingly as 0 or actual number.
                        try
                        {
                            // DataTable looks up column names without regard to case when no exact
                            // match exists, so "FileName" finds the Filename column. FileInfo
                            // throws on an empty path, and the catch below then writes FileIndex
                            // 0.
                            var fi = new FileInfo(objDT.Rows[count]["FileName"].ToString());
                            string folderPath = fi.DirectoryName;

                            // LPathID is used only when it parses as a positive integer. An empty
                            // value, zero or a negative number all leave lPathId at 0, and
                            // non-numeric text throws into the catch.
                            if (objDT.Rows[count]["LPathID"].ToString() == "")
                            {
                                lPathId = 0;
                            }
                            else if (Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()) > 0)
                            {
                                lPathId = Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString());
                            }
                            else
                            {
                                lPathId = 0;
                            }

                            // FileIndex is 0 when a positive LPathID is present. Otherwise it is
                            // the length of the file's directory path, with a three-character
                            // directory treated specially.
                            if (lPathId > 0)
                            {
                                dbCommand.Parameters.AddWithValue("@_FileIndex", "0");
                            }
                            else if (folderPath.Trim().Length == 3)
                            {
                                // A root directory such as "C:\" has three characters. For
                                // "C:\a.txt" the DirectoryName is "C:\", so FileIndex becomes 2
                                // instead of 3.
                                dbCommand.Parameters.AddWithValue("@_FileIndex", "2");
                            }
                            else
                            {
                                // For "C:\Data\a.txt" the DirectoryName is "C:\Data", which has
                                // seven characters, so FileIndex is "7".
                                dbCommand.Parameters.AddWithValue("@_FileIndex", folderPath.Length.ToString());
                            }
                        }
                        catch (Exception)
                        {
                            // Reached on an empty or invalid file name, a non-numeric LPathID, or
                            // a null DirectoryName, which makes the Trim call above throw. In each
                            // case FileIndex is written as "0" and the insert goes ahead.
                            lPathId = 0;
                            dbCommand.Parameters.AddWithValue("@_FileIndex", "0");
                        }

                        // strVersion falls back to the fixed version string only on this path. The
                        // text path writes strVersion as it stands.
                        if (string.IsNullOrEmpty(strVersion))
                        {
                            dbCommand.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_FileVersion", strVersion);
                        }

                        // An empty Split cell is passed as the integer 0, and any other value as a
                        // bool from Convert.ToBoolean. A value that is not True or False throws,
                        // and the insert is abandoned through the catch.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["Split"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_Split", 0);
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_Split", Convert.ToBoolean(objDT.Rows[count]["Split"]));
                        }
                        if (string.IsNullOrEmpty(objDT.Rows[count]["BitBackupModule"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_BitBackupModule", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_BitBackupModule", objDT.Rows[count]["BitBackupModule"].ToString());
                        }
                        if (string.IsNullOrEmpty(objDT.Rows[count]["SplitCount"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_SplitCount", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_SplitCount", objDT.Rows[count]["SplitCount"].ToString());
                        }
                        // The fixed all-zero string is the default for an empty
                        // CloudBackupLocation. The text path quotes the cell as it is instead.
                        if (string.IsNullOrEmpty(objDT.Rows[count]["CloudBackupLocation"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_CloudBackupLocation", objDT.Rows[count]["CloudBackupLocation"].ToString());
                        }
                        if (string.IsNullOrEmpty(objDT.Rows[count]["S3ID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_S3ID", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_S3ID", objDT.Rows[count]["S3ID"].ToString());
                        }
                        if (string.IsNullOrEmpty(objDT.Rows[count]["ODID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_ODID", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_ODID", objDT.Rows[count]["ODID"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["GDID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_GDID", "0");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_GDID", objDT.Rows[count]["GDID"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["OneDriveFileID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_OneDriveFileID", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_OneDriveFileID", objDT.Rows[count]["OneDriveFileID"].ToString());
                        }

                        if (string.IsNullOrEmpty(objDT.Rows[count]["GoogleDriveFileID"].ToString()))
                        {
                            dbCommand.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                        }
                        else
                        {
                            dbCommand.Parameters.AddWithValue("@_GoogleDriveFileID", objDT.Rows[count]["GoogleDriveFileID"].ToString());
                        }

                        // The procedure runs once. Its result is the row count reported by the
                        // provider, which is -1 when no count is reported.
                        lRes = dbCommand.ExecuteNonQuery();

                        // The output parameter is read only after execution and only for split
                        // rows. A value that cannot be converted, such as DBNull, leaves cat_id at
                        // 0.
                        if (split_catID)
                        {
                            try
                            {
                                cat_id = Convert.ToInt64(paramCaId.Value);
                            }
                            catch (Exception)
                            { }
                        }

                        // Any nonzero result counts as success, so a -1 reported by the provider
                        // also sets blnRes to true. The text path requires a positive value
                        // instead.
                        if (lRes != 0)
                        {
                            blnRes = true;
                        }
                        else
                        {
                            blnRes = false;
                        }

                        dbCommand.Dispose();
                    }
                    catch (Exception Ex)
                    {
                        // Covers parameter-building errors as well as database errors. For
                        // example, a short StoreName or a bad date or Split value all end here
                        // with blnRes still false.
                        if (Ex.Message.ToString().ToLower().Contains("system resource exceeded") || Ex.Message.ToString().ToLower().Contains("unspecified error") || Ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = Ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) Stored Procedure SQL Ex: " + Ex.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        // Runs after success or failure. The shared connection is closed and
                        // disposed before the id is published, so the next call has to initialise
                        // it again.
                        oleDB_Main.Close();
                        oleDB_Main.Dispose();

                        if (blnRes)
                        {
                            // The id is published only when the insert succeeded and the row is
                            // split. A failed insert leaves rbCompress.xzip.catid with whatever
                            // value it held before.
                            if (split_catID)
                            {
                                rbCompress.xzip.catid = cat_id;
                            }
                        }
                        // The result and end markers are logged on every run of this path, whether
                        // or not the debug modes are on.
                        clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() - Stored Procedure - Result: " + blnRes.ToString(), 3, 2);
                        clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() - Stored Procedure - End", 3, 2);
                    }
                }
                else
                {
                    // The text path builds one INSERT statement by joining strings. Its values are
                    // written in the same order as the column list, and this order is what keeps
                    // each value in its column.
                    string strQry = string.Empty;
                    OleDbCommand dbCommand_P = new OleDbCommand();
                    // The fixed leading columns. Their values below must be appended in exactly
                    // this order, each followed by ", ".
                    strQry = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], " +
                        "[LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";

                    // PatchName is listed only when the row has one. The value block for PatchName
                    // further down applies the same IsNullOrEmpty test, so the column count and
                    // value count always match.
                    if (!string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                        strQry += "[PatchName], ";

                    strQry += "[FullPFolder], ";

                    // Plugin is optional in the same way as PatchName, and its value is appended
                    // under the same non-empty test.
                    if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                        strQry += "[Plugin], ";

                    // Every column after Plugin is always present. The last one listed,
                    // GoogleDriveFileID, is also the only value written without a trailing ", ".
                    strQry += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [OneDriveFileID], [GoogleDriveFileID])";

                    strQry += " Values (";

                    // This debug line parses DateStamp with the current culture. An empty or
                    // unparseable value throws to the outer catch, and only while these logging
                    // modes are active, so the insert is then abandoned.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DateStamp = " + Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt").ToString(), 3, 2);

                    // intDBType 0 writes the stored DateStamp text exactly as it is. Any other
                    // type parses it and writes it in the invariant month/day/year, 12-hour form,
                    // which throws on an empty cell.
                    if (intDBType == 0)
                    {
                        strQry = strQry + "'" + objDT.Rows[count]["DateStamp"].ToString() + "', ";
                    }
                    else
                    {
                        strQry = strQry + "'" + Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "', ";
                    }

                    // Empty numeric cells are written as a bare 0. Non-empty ones go through
                    // Convert.ToInt32, which keeps only digits in the statement and throws to the
                    // outer catch on anything else.
                    if (objDT.Rows[count]["SetNameID"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SetNameID = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SetNameID = " + objDT.Rows[count]["SetNameID"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["SetNameID"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Extension = " + objDT.Rows[count]["Extension"].ToString(), 3, 2);
                    // Single quotes are doubled so that the value stays one literal. For example,
                    // a'b is written as 'a''b'. Extension is quoted this way for every database
                    // type, without the N prefix.
                    strQry = strQry + "'" + objDT.Rows[count]["Extension"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - File = " + objDT.Rows[count]["File"].ToString(), 3, 2);
                    // For ISBMR rows the File value is taken from StoreName in the same way as on
                    // the stored-procedure path. Here this happens even when the File cell is
                    // empty.
                    if (ISBMR)
                    {
                        string BMRFileName = objDT.Rows[count]["StoreName"].ToString();
                        BMRFileName = BMRFileName.Substring(0, 2);
                        if (BMRFileName.Contains("_"))
                        {
                            BMRFileName = BMRFileName.Replace("_", ":.VHD");
                        }
                        if (intDBType == 0)
                        {
                            strQry = strQry + "'" + BMRFileName.Replace("'", "''") + "', ";
                        }
                        else
                        {
                            // For any intDBType other than 0, text values for the Unicode columns
                            // get the N prefix. intDBType 0 uses plain quotes.
                            strQry = strQry + "N'" + BMRFileName.Replace("'", "''") + "', ";
                        }
                    }
                    else
                    {
                        if (intDBType == 0)
                        {
                            strQry = strQry + "'" + objDT.Rows[count]["File"].ToString().Replace("'", "''") + "', ";
                        }
                        else
                        {
                            strQry = strQry + "N'" + objDT.Rows[count]["File"].ToString().Replace("'", "''") + "', ";
                        }
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Restore = 0", 3, 2);
                    // Restore is always written as 0, as on the stored-procedure path.
                    strQry += "0, ";

                    if (objDT.Rows[count]["Status"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Status = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Status = " + objDT.Rows[count]["Status"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["Status"].ToString()) + ", ";
                    }
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Attributes = " + objDT.Rows[count]["Attributes"].ToString(), 3, 2);

                    if (intDBType == 0)
                    {
                        strQry = strQry + "'" + objDT.Rows[count]["Attributes"].ToString().Replace("'", "''") + "', ";
                    }
                    else
                    {
                        strQry = strQry + "N'" + objDT.Rows[count]["Attributes"].ToString().Replace("'", "''") + "', ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Filename = " + objDT.Rows[count]["Filename"].ToString(), 3, 2);
                    // On this path ISBMR is tested before the plugin check, so an ISBMR row always
                    // gets the StoreName-derived name. On the stored-procedure path the plugin
                    // check comes first.
                    if (ISBMR)
                    {
                        string BMRFileName = objDT.Rows[count]["StoreName"].ToString();
                        BMRFileName = BMRFileName.Substring(0, 2);
                        if (BMRFileName.Contains("_"))
                        {
                            BMRFileName = BMRFileName.Replace("_", ":.vhd");
                        }
                        if (intDBType == 0)
                        {
                            strQry = strQry + "'" + BMRFileName.Replace("'", "''") + "', ";
                        }
                        else
                        {
                            strQry = strQry + "N'" + BMRFileName.Replace("'", "''") + "', ";
                        }
                    }
                    else
                    {
                        // This is the same plugin test as on the stored-procedure path:
                        // ExchFileName is used when it is present, and Filename otherwise.
                        if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()) && objDT.Rows[count]["Plugin"].ToString() == "Exchange Server")
                        {
                            if (!string.IsNullOrEmpty(objDT.Rows[count]["ExchFileName"].ToString()))
                            {
                                if (intDBType == 0)
                                {
                                    strQry = strQry + "'" + objDT.Rows[count]["ExchFileName"].ToString().Replace("'", "''") + "', ";
                                }
                                else
                                {
                                    strQry = strQry + "N'" + objDT.Rows[count]["ExchFileName"].ToString().Replace("'", "''") + "', ";
                                }
                            }
                            else
                            {
                                if (intDBType == 0)
                                {
                                    strQry = strQry + "'" + objDT.Rows[count]["Filename"].ToString().Replace("'", "''") + "', ";
                                }
                                else
                                {
                                    strQry = strQry + "N'" + objDT.Rows[count]["Filename"].ToString().Replace("'", "''") + "', ";
                                }
                            }
                        }
                        else
                        {
                            if (intDBType == 0)
                            {
                                strQry = strQry + "'" + objDT.Rows[count]["Filename"].ToString().Replace("'", "''") + "', ";
                            }
                            else
                            {
                                strQry = strQry + "N'" + objDT.Rows[count]["Filename"].ToString().Replace("'", "''") + "', ";
                            }
                        }
                    }

                    if (objDT.Rows[count]["StoreMethod"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreMethod = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreMethod = " + objDT.Rows[count]["StoreMethod"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["StoreMethod"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreName = " + objDT.Rows[count]["StoreName"].ToString(), 3, 2);
                    if (intDBType == 0)
                    {
                        strQry = strQry + "'" + objDT.Rows[count]["StoreName"].ToString().Replace("'", "''") + "', ";
                    }
                    else
                    {
                        strQry = strQry + "N'" + objDT.Rows[count]["StoreName"].ToString().Replace("'", "''") + "', ";
                    }

                    if (objDT.Rows[count]["LongPathID"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LongPathID = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LongPathID = " + objDT.Rows[count]["LongPathID"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["LongPathID"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["OrigSize"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - OrigSize = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - OrigSize = " + objDT.Rows[count]["OrigSize"].ToString(), 3, 2);
                        // OrigSize and PrepSize use Convert.ToInt64, so sizes above the Int32
                        // range are written correctly. The other numeric columns here use
                        // Convert.ToInt32 and throw on larger values.
                        strQry = strQry + Convert.ToInt64(objDT.Rows[count]["OrigSize"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["PrepSize"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepSize = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepSize = " + objDT.Rows[count]["PrepSize"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt64(objDT.Rows[count]["PrepSize"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["PrepResult"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepResult = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepResult = " + objDT.Rows[count]["PrepResult"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["PrepResult"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["TrfResult"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - TrfResult = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - TrfResult = " + objDT.Rows[count]["TrfResult"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["TrfResult"].ToString()) + ", ";
                    }

                    // An empty EncryptMethod is written as 0 here, while the stored-procedure path
                    // substitutes "1".
                    if (objDT.Rows[count]["EncryptMethod"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - EncryptMethod = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - EncryptMethod = " + objDT.Rows[count]["EncryptMethod"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["EncryptMethod"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SubFolder = " + objDT.Rows[count]["SubFolder"].ToString(), 3, 2);
                    // SubFolder has no default on this path. An empty cell is written as ''.
                    strQry = strQry + "'" + objDT.Rows[count]["SubFolder"].ToString().Replace("'", "''") + "', ";

                    if (objDT.Rows[count]["Patch"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Patch = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Patch = " + objDT.Rows[count]["Patch"].ToString(), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["Patch"].ToString()) + ", ";
                    }

                    // No value is appended for an empty PatchName, because the column was also
                    // left out of the column list.
                    if (string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchName = Empty", 3, 2);
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchName = " + objDT.Rows[count]["PatchName"].ToString(), 3, 2);
                        strQry = strQry + "'" + objDT.Rows[count]["PatchName"].ToString().Replace("'", "''") + "', ";
                    }

                    if (string.IsNullOrEmpty(objDT.Rows[count]["FullPFolder"].ToString()))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - FullPFolder = Empty", 3, 2);

                        // FullPFolder is always in the column list, so an empty value still needs
                        // an empty literal to keep the positions aligned.
                        strQry += "'', ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - FullPFolder = " + objDT.Rows[count]["FullPFolder"].ToString(), 3, 2);

                        strQry = strQry + "'" + objDT.Rows[count]["FullPFolder"].ToString().Replace("'", "''") + "', ";
                    }

                    // Plugin's value is omitted under the same condition that left the column out
                    // of the list.
                    if (string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Plugin = Empty", 3, 2);
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Plugin = " + objDT.Rows[count]["Plugin"].ToString(), 3, 2);
                        strQry = strQry + "'" + objDT.Rows[count]["Plugin"].ToString().Replace("'", "''") + "', ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - BackupLocation = " + objDT.Rows[count]["BackupLocation"].ToString(), 3, 2);
                    // BackupLocation, DependentFolder and DependentSN are quoted as they are, with
                    // no defaults. An empty cell becomes ''.
                    strQry = strQry + "'" + objDT.Rows[count]["BackupLocation"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DependentFolder = " + objDT.Rows[count]["DependentFolder"].ToString(), 3, 2);
                    strQry = strQry + "'" + objDT.Rows[count]["DependentFolder"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DependentSN = " + objDT.Rows[count]["DependentSN"].ToString(), 3, 2);
                    strQry = strQry + "'" + objDT.Rows[count]["DependentSN"].ToString().Replace("'", "''") + "', ";

                    // A debug-only parse of ModifiedDate. As with DateStamp, an unparseable value
                    // throws to the outer catch when these modes are on.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ModifiedDate = " + Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt").ToString(), 3, 2);
                    // Same date rule as DateStamp: raw text for intDBType 0, and an invariant
                    // re-format for the other types.
                    if (intDBType == 0)
                    {
                        strQry = strQry + "'" + objDT.Rows[count]["ModifiedDate"].ToString() + "', ";
                    }
                    else
                    {
                        strQry = strQry + "'" + Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "', ";
                    }

                    if (objDT.Rows[count]["PatchResult"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchResult = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        // The logged value is converted with Convert.ToInt32, so this trace line
                        // can throw on non-numeric text before the value itself is appended.
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchResult = " + Convert.ToInt32(objDT.Rows[count]["PatchResult"].ToString()), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["PatchResult"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["LPathID"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LPathID = 0", 3, 2);
                        strQry += "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LPathID = " + Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()), 3, 2);
                        strQry = strQry + Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PartialPurge = " + objDT.Rows[count]["PartialPurge"].ToString(), 3, 2);
                    // PartialPurge and ProcessStage are written as quoted strings, not numbers,
                    // and an empty cell becomes ''.
                    strQry = strQry + "'" + objDT.Rows[count]["PartialPurge"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ProcessStage = " + objDT.Rows[count]["ProcessStage"].ToString(), 3, 2);
                    strQry = strQry + "'" + objDT.Rows[count]["ProcessStage"].ToString().Replace("'", "''") + "', ";

                    // Defaults to 0, so a missing or non-numeric LPathID leads into the
                    // folder-length rule below.
                    Int32 lPathId = 0;

                    // When applying file index to DB, 
                    // first check whether LPATHID is old or new and set FILEINDEX accordingly as 0 or actual number.
                    var fi = new FileInfo(objDT.Rows[count]["FileName"].ToString());
                    // The FileInfo above is created outside the try, so an empty FileName throws
                    // straight to the outer catch. A root path gives a null DirectoryName, and
                    // this is noticed only if folderPath is used below.
                    string folderPath = fi.DirectoryName;

                    try
                    {
                        if (objDT.Rows[count]["LPathID"].ToString() == "")
                        {
                            lPathId = 0;
                        }
                        else if (Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()) > 0)
                        {
                            lPathId = Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString());
                        }
                        else
                        {
                            lPathId = 0;
                        }
                    }
                    catch (Exception)
                    {
                        lPathId = 0;
                    }

                    // This is the same FileIndex rule as on the stored-procedure path. When
                    // lPathId is positive, folderPath is not touched, so a null DirectoryName does
                    // no harm in that case.
                    if (lPathId > 0)
                    {
                        strQry += "0, ";
                    }
                    else if (folderPath.Trim().Length == 3)
                    {
                        strQry += "2, ";
                    }
                    else
                    {
                        strQry = strQry + folderPath.Length + ", ";
                    }

                    // strVersion is inserted between quotes exactly as it is, with no fallback and
                    // no quote doubling.
                    strQry = strQry + "'" + strVersion + "', ";
                    // Comparing the cell with DBNull.Value gives a bool directly. A DBNull Split
                    // is written as 0, a true value as 1, and text that is not a boolean throws to
                    // the outer catch.
                    if (Convert.ToBoolean(objDT.Rows[count]["Split"] == DBNull.Value))
                    {
                        strQry += "0, ";
                    }
                    else
                        if (Convert.ToBoolean(objDT.Rows[count]["Split"]))
                    {
                        strQry += "1, ";
                    }
                    else
                    {
                        strQry += "0, ";
                    }
                    // No leading comma is needed, because the Split value above already ended with
                    // ", ". A DBNull or empty BitBackupModule, or a DBNull SplitCount, is written as 0.
                    strQry += (Convert.ToInt16(string.IsNullOrEmpty(objDT.Rows[count]["BitBackupModule"].ToString()) ? 0 : Convert.ToInt16(objDT.Rows[count]["BitBackupModule"])));
                    // Only DBNull is defaulted for SplitCount. An empty string in the cell reaches
                    // Convert.ToInt64 and throws to the outer catch.
                    strQry += ", " + (Convert.ToInt64(objDT.Rows[count]["SplitCount"] == DBNull.Value ? 0 : Convert.ToInt64(objDT.Rows[count]["SplitCount"])) + ", ");
                    // CloudBackupLocation is quoted as it is, so an empty cell is written as ''
                    // instead of the default used on the stored-procedure path.
                    strQry = strQry + "'" + objDT.Rows[count]["CloudBackupLocation"].ToString().Replace("'", "''") + "', ";
                    // S3ID, ODID and GDID are written as 0 when empty. A non-numeric value
                    // throws to the outer catch, and no row is inserted.
                    strQry = strQry + (objDT.Rows[count]["S3ID"].ToString() == "" ? 0 : Convert.ToInt32(objDT.Rows[count]["S3ID"].ToString())) + ", ";
                    strQry = strQry + (objDT.Rows[count]["ODID"].ToString() == "" ? 0 : Convert.ToInt32(objDT.Rows[count]["ODID"].ToString())) + ", ";
                    strQry = strQry + (objDT.Rows[count]["GDID"].ToString() == "" ? 0 : Convert.ToInt32(objDT.Rows[count]["GDID"].ToString())) + ", ";
                    strQry = strQry + "'" + objDT.Rows[count]["OneDriveFileID"].ToString().Replace("'", "''") + "', ";
                    // The last value has no trailing comma, so the closing parenthesis added below
                    // can follow it directly.
                    strQry = strQry + "'" + objDT.Rows[count]["GoogleDriveFileID"].ToString().Replace("'", "''") + "'";

                    // For a split row on intDBType 1, a second statement returns the identity of
                    // the row just inserted. ExecuteScalar then reads that identity as the result.
                    if (split_catID && intDBType == 1)
                    {
                        strQry += ");SELECT SCOPE_IDENTITY();";
                    }
                    else
                    {
                        strQry += ")";
                    }

                    // In the debug modes the complete statement text is written to the log before
                    // it runs.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + strQry, 3, 2);

                    // The command uses the shared connection, so it relies on the open step at the
                    // top of the method having succeeded.
                    dbCommand_P.Connection = oleDB_Main;
                    dbCommand_P.CommandText = strQry;
                    dbCommand_P.CommandTimeout = intCommandTimeOut;
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Query.. = " + strQry, 3, 2);

                    try
                    {
                        // Split rows on intDBType 0 return a row count, and split rows on type 1
                        // return the new identity. For a split row on any other type neither
                        // branch runs, nothing is executed, and lRes stays 0, so the method
                        // returns false.
                        if (split_catID)
                        {
                            if (intDBType == 0)
                            {
                                lRes = dbCommand_P.ExecuteNonQuery();
                            }
                            else if (intDBType == 1)
                            {
                                // Convert.ToInt64 turns the scalar returned by SCOPE_IDENTITY()
                                // into the id. This value also decides success below, so only an
                                // id above zero counts.
                                lRes = Convert.ToInt64(dbCommand_P.ExecuteScalar());
                            }
                        }
                        else
                        {
                            lRes = dbCommand_P.ExecuteNonQuery();
                        }

                        // A positive result is required here. For non-split rows this means at
                        // least one row was inserted. For split rows on type 1 it means a positive
                        // identity came back.
                        if (lRes > 0)
                        {
                            blnRes = true;
                        }
                        else
                        {
                            blnRes = false;
                        }

                        dbCommand_P.Dispose();
                    }
                    catch (Exception Ex)
                    {
                        // Only execution errors reach this catch. Errors while building the
                        // statement go to the outer catch and skip the close in the finally below.
                        if (Ex.Message.ToString().ToLower().Contains("system resource exceeded") || Ex.Message.ToString().ToLower().Contains("unspecified error") || Ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = Ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) ExecuteNonQuery Ex: " + Ex.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        // Closes and disposes the shared connection once execution has been
                        // attempted, whether it succeeded or not.
                        oleDB_Main.Close();
                        oleDB_Main.Dispose();

                        if (blnRes)
                        {
                            if (split_catID)
                            {
                                if (intDBType == 0)
                                {
                                    // intDBType 0 returns no identity from the insert, so the id
                                    // is looked up afterwards with GetCatalogID_SPLIT, using the
                                    // row's SetNameID, store name and extension.
                                    rbCompress.xzip.catid = GetCatalogID_SPLIT(Convert.ToInt64(objDT.Rows[count]["SetNameID"]), objDT.Rows[count]["Storename"].ToString(), objDT.Rows[count]["Extension"].ToString());
                                }
                                else if (intDBType == 1)
                                {
                                    // For intDBType 1, lRes already holds the identity returned by
                                    // the SELECT SCOPE_IDENTITY() added to the statement.
                                    rbCompress.xzip.catid = lRes;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Catches statement-building errors on the text path, errors thrown in either
                // finally block, and anything outside the inner try blocks. In each case blnRes
                // keeps the value it held when the exception was thrown.
                if (Ex.Message.ToString().ToLower().Contains("system resource exceeded") || Ex.Message.ToString().ToLower().Contains("unspecified error") || Ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = Ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                // This catch logs the full exception text, including the stack trace, while the
                // inner catches log only the message.
                clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) Qry Ex: " + Ex.ToString(), 0, 1);
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                #region Stopwatch

                // Stopped only in the same modes that started it, so the logged time covers this
                // call plus anything already held in swPrepDB.
                swPrepDB.Stop();
                string timeTakenPrepToDB_new = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() => swPrepDB : " + timeTakenPrepToDB_new, 0, 1);
                clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);

                #endregion Stopwatch
            }
            // Returns the outcome as a boolean.
            return blnRes;
        }
    }
}
