/*
 * Turns one prepared DataTable row into a Catalog record, reads a query result into a DataTable,
 * and runs a single insert, update or delete against the temp database. The Catalog insert builds
 * its SQL as literal text, appending one value for each column in the same order as the column
 * list, and runs it on the shared oleDB_Main connection, which it closes and disposes afterwards.
 * The other two methods each open their own OleDbConnection and close it before returning. The
 * shared strNpLog setting drives all three: "Prep", "PrepP" or "True" turn on per-value debug
 * logging, and "DB", "DB-PrepComp" or "DB-Prep" time each call with swPrepDB.
 */
using System;
using System.IO;
using rbCompress;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Diagnostics;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region Private Methods

        /// <summary>
        /// Inserts row number count of objDT as one Catalog record and returns true only when the
        /// provider reports at least one affected row. Any failure returns false after logging: a
        /// bad row index, a value that doesn't convert, or an execute error. The method never
        /// throws to its caller. Values are joined straight into the SQL text, so each text value
        /// has its single quotes doubled first.
        /// </summary>
        private bool InsertPrimaryCatalogforTransBatch_old1(System.Data.DataTable objDT, int count)
        {

            bool result = false;
            // The three Prep-mode strNpLog values switch on the detailed logging of each value,
            // which is repeated before most columns below; with any other value only the SQL text
            // is built.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Start", 3, 2);
            }

            // In the three DB modes, the time between this Start and the Stop near the end is
            // logged as the cost of the call.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling InsertPrimaryCatalogforTransBatch_old1() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            try
            {
                // The connection is opened only when it isn't already open. After a previous call
                // it is closed, so this check is what brings it back.
                if (oleDB_Main.State != System.Data.ConnectionState.Open)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception exInitMain)
            {
                // A failure to open is only logged. The method goes on building the query, and the
                // execute below then fails and is logged there instead.
                clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) Initiate_MainDB_Connection Ex: " + exInitMain.Message.ToString(), 0, 1);
            }

            try
            {
                string strInsertQuery = string.Empty;

                {
                    System.Data.OleDb.OleDbCommand objcmd = new System.Data.OleDb.OleDbCommand();

                    //The query below is for Catalog table
                    strInsertQuery = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";

                    // PatchName is listed as a column only when the row has a non-empty value. The
                    // check that appends its value further down uses the same test, so the column
                    // list and value list stay the same length.
                    if (!string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                    {
                        strInsertQuery = strInsertQuery + "[PatchName], ";
                    }
                    // FullPFolder is always listed, unlike PatchName and Plugin; an empty value is
                    // written as an empty quoted string instead of being left out.
                    strInsertQuery = strInsertQuery + "[FullPFolder], ";

                    // Plugin is optional in the same way as PatchName, and must stay in step with
                    // the value check further down.
                    if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                    {
                        strInsertQuery = strInsertQuery + "[Plugin], ";
                    }

                    // The list holds 29 columns, or 31 when PatchName and Plugin are both present.
                    // The values below must be appended in exactly this order.
                    strInsertQuery = strInsertQuery + "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion])";

                    // Every value below ends with a comma and a space, except FileVersion, which
                    // is last and is followed directly by the closing parenthesis.
                    strInsertQuery = strInsertQuery + " Values (";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        // This parse runs only in debug mode. A DateStamp that the current culture
                        // can't parse throws here and skips the insert through the outer catch.
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DateStamp = " + Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt").ToString(), 3, 2);
                    }

                    // For intDBType 0 the date text goes in as the row holds it; for any other
                    // value it is parsed and rewritten in a fixed month/day/year 12-hour form with
                    // AM/PM, using the invariant culture so the result doesn't depend on the
                    // machine's regional settings.
                    if (intDBType == 0)
                    {
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["DateStamp"].ToString() + "', ";
                    }
                    else
                    {
                        strInsertQuery = strInsertQuery + "'" + Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "', ";
                    }

                    // Numeric columns follow one pattern: an empty value, which includes DBNull
                    // because its ToString is empty, is written as 0. Any other value is converted
                    // and written unquoted. Text that isn't a whole number throws FormatException
                    // and ends in the outer catch, so no row is inserted.
                    if (objDT.Rows[count]["SetNameID"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SetNameID = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SetNameID = " + objDT.Rows[count]["SetNameID"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["SetNameID"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Extension = " + objDT.Rows[count]["Extension"].ToString(), 3, 2);
                    }

                    // Extension is always a plain quoted literal, even when intDBType is not 0.
                    // Doubling the quotes turns a value such as it's into 'it''s' in the SQL.
                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["Extension"].ToString().Replace("'", "''") + "', ";

                    //change the problematic chars into normal chars before inserting to db
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - File = " + objDT.Rows[count]["File"].ToString(), 3, 2);
                    }

                    // For intDBType 0 the file name is a plain quoted literal; otherwise it gets
                    // the N prefix so it is sent as a Unicode string literal.
                    if (intDBType == 0)
                    {
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["File"].ToString().Replace("'", "''") + "', ";
                    }
                    else
                    {
                        strInsertQuery = strInsertQuery + "N'" + objDT.Rows[count]["File"].ToString().Replace("'", "''") + "', ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Restore = 0", 3, 2);
                    }

                    //Note: during prep this value will be always loaded as 0 only, it will be modified lately when particular file is ready to transfer.
                    strInsertQuery = strInsertQuery + "0, ";

                    // Status uses the same empty-to-0 rule as SetNameID.
                    if (objDT.Rows[count]["Status"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Status = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Status = " + objDT.Rows[count]["Status"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["Status"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Attributes = " + objDT.Rows[count]["Attributes"].ToString(), 3, 2);
                    }

                    // Attributes is stored as quoted text rather than as a number, with the N
                    // prefix when intDBType is not 0.
                    if (intDBType == 0)
                    {
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["Attributes"].ToString().Replace("'", "''") + "', ";
                    }
                    else
                    {
                        strInsertQuery = strInsertQuery + "N'" + objDT.Rows[count]["Attributes"].ToString().Replace("'", "''") + "', ";
                    }

                    //change the problematic chars into normal chars before inserting to db
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Filename = " + objDT.Rows[count]["Filename"].ToString(), 3, 2);
                    }

                    // Filename is written like File: doubled quotes, and the N prefix only when
                    // intDBType is not 0.
                    if (intDBType == 0)
                    {
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["Filename"].ToString().Replace("'", "''") + "', ";
                    }
                    else
                    {
                        strInsertQuery = strInsertQuery + "N'" + objDT.Rows[count]["Filename"].ToString().Replace("'", "''") + "', ";
                    }


                    // StoreMethod falls back to 0 when empty.
                    if (objDT.Rows[count]["StoreMethod"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreMethod = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreMethod = " + objDT.Rows[count]["StoreMethod"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["StoreMethod"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreName = " + objDT.Rows[count]["StoreName"].ToString(), 3, 2);
                    }

                    // StoreName is quoted text and gets the N prefix when intDBType is not 0.
                    if (intDBType == 0)
                    {
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["StoreName"].ToString().Replace("'", "''") + "', ";
                    }
                    else
                    {
                        strInsertQuery = strInsertQuery + "N'" + objDT.Rows[count]["StoreName"].ToString().Replace("'", "''") + "', ";
                    }

                    // LongPathID falls back to 0 when empty.
                    if (objDT.Rows[count]["LongPathID"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LongPathID = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LongPathID = " + objDT.Rows[count]["LongPathID"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["LongPathID"].ToString()) + ", ";
                    }

                    // OrigSize and PrepSize are converted with ToInt64 rather than ToInt32, so a
                    // size such as 5,000,000,000 bytes, beyond the Int32 limit of 2,147,483,647,
                    // still converts.
                    if (objDT.Rows[count]["OrigSize"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - OrigSize = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - OrigSize = " + objDT.Rows[count]["OrigSize"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt64(objDT.Rows[count]["OrigSize"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["PrepSize"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepSize = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepSize = " + objDT.Rows[count]["PrepSize"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt64(objDT.Rows[count]["PrepSize"].ToString()) + ", ";
                    }

                    // PrepResult, TrfResult and EncryptMethod below all use the empty-to-0 integer
                    // rule.
                    if (objDT.Rows[count]["PrepResult"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepResult = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepResult = " + objDT.Rows[count]["PrepResult"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["PrepResult"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["TrfResult"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - TrfResult = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - TrfResult = " + objDT.Rows[count]["TrfResult"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["TrfResult"].ToString()) + ", ";
                    }

                    if (objDT.Rows[count]["EncryptMethod"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - EncryptMethod = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - EncryptMethod = " + objDT.Rows[count]["EncryptMethod"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["EncryptMethod"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SubFolder = " + objDT.Rows[count]["SubFolder"].ToString(), 3, 2);
                    }

                    // SubFolder is always a plain quoted literal, whatever intDBType is.
                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["SubFolder"].ToString().Replace("'", "''") + "', ";

                    // Patch falls back to 0 when empty.
                    if (objDT.Rows[count]["Patch"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Patch = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Patch = " + objDT.Rows[count]["Patch"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["Patch"].ToString()) + ", ";
                    }

                    // When PatchName is empty, nothing is appended, matching the column list,
                    // which also left it out.
                    if (string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchName = Empty", 3, 2);
                        }
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchName = " + objDT.Rows[count]["PatchName"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["PatchName"].ToString().Replace("'", "''") + "', ";
                    }

                    // FullPFolder always takes a value slot: an empty quoted string when there is
                    // no value, otherwise the escaped text.
                    if (string.IsNullOrEmpty(objDT.Rows[count]["FullPFolder"].ToString()))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - FullPFolder = Empty", 3, 2);
                        }
                        strInsertQuery = strInsertQuery + "'', ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - FullPFolder = " + objDT.Rows[count]["FullPFolder"].ToString(), 3, 2);
                        }
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["FullPFolder"].ToString().Replace("'", "''") + "', ";
                    }

                    // As with PatchName, an empty Plugin appends no value, because the column was
                    // left out of the list.
                    if (string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Plugin = Empty", 3, 2);
                        }
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Plugin = " + objDT.Rows[count]["Plugin"].ToString(), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["Plugin"].ToString().Replace("'", "''") + "', ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - BackupLocation = " + objDT.Rows[count]["BackupLocation"].ToString(), 3, 2);
                    }

                    // BackupLocation, DependentFolder and DependentSN are always written as quoted
                    // text; an empty value becomes ''.
                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["BackupLocation"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DependentFolder = " + objDT.Rows[count]["DependentFolder"].ToString(), 3, 2);
                    }

                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["DependentFolder"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DependentSN = " + objDT.Rows[count]["DependentSN"].ToString(), 3, 2);
                    }

                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["DependentSN"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ModifiedDate = " + Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt").ToString(), 3, 2);
                    }

                    // ModifiedDate gets the same two-way handling as DateStamp, depending on
                    // intDBType.
                    if (intDBType == 0)
                    {
                        strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["ModifiedDate"].ToString() + "', ";
                    }
                    else
                    {
                        strInsertQuery = strInsertQuery + "'" + Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "', ";
                    }

                    // PatchResult falls back to 0 when empty.
                    if (objDT.Rows[count]["PatchResult"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchResult = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            // In debug mode the value is already converted here, so a non-numeric
                            // PatchResult throws at the log line, before the append is reached.
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchResult = " + Convert.ToInt32(objDT.Rows[count]["PatchResult"].ToString()), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["PatchResult"].ToString()) + ", ";
                    }

                    // The LPathID value written here is the raw converted number. The separate
                    // check below uses the same column to choose the FileIndex value.
                    if (objDT.Rows[count]["LPathID"].ToString() == "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LPathID = 0", 3, 2);
                        }

                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LPathID = " + Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()), 3, 2);
                        }

                        strInsertQuery = strInsertQuery + Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()) + ", ";
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PartialPurge = " + objDT.Rows[count]["PartialPurge"].ToString(), 3, 2);
                    }

                    // PartialPurge and ProcessStage are written as quoted text, not converted to
                    // numbers.
                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["PartialPurge"].ToString().Replace("'", "''") + "', ";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ProcessStage = " + objDT.Rows[count]["ProcessStage"].ToString(), 3, 2);
                    }

                    strInsertQuery = strInsertQuery + "'" + objDT.Rows[count]["ProcessStage"].ToString().Replace("'", "''") + "', ";

                    // FileIndex is worked out here from LPathID and from the directory part of the
                    // row's FileName.
                    int intLPathIDVal = 0;

                    // FileInfo only splits the path and doesn't need the file to exist. An empty
                    // path throws, and the outer catch handles it.
                    System.IO.FileInfo fInfoFileVal = new System.IO.FileInfo(objDT.Rows[count]["FileName"].ToString());
                    string strDirFile = fInfoFileVal.DirectoryName;


                    // The check treats an empty LPathID, zero or a negative value as 0; only a
                    // positive value is kept.
                    try
                    {
                        if (objDT.Rows[count]["LPathID"].ToString() == "")
                        {
                            intLPathIDVal = 0;
                        }
                        else if (Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()) > 0)
                        {
                            intLPathIDVal = Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString());
                        }
                        else
                        {
                            intLPathIDVal = 0;
                        }
                    }
                    catch (Exception exLP)
                    {
                        // A value that fails to convert is also treated as 0 for the FileIndex
                        // choice.
                        intLPathIDVal = 0;
                    }

                    // When the row has a positive LPathID, FileIndex is 0.
                    if (intLPathIDVal > 0)
                    {
                        strInsertQuery = strInsertQuery + "0, ";
                    }
                    else if (strDirFile.Trim().Length == 3)
                    {
                        //This is for backslash
                        strInsertQuery = strInsertQuery + "2, ";
                    }
                    else
                    {
                        // Otherwise FileIndex is the directory name's length. For C:\Data\a.txt
                        // the directory is C:\Data, so 7 is written. For a file at a drive root
                        // the directory C:\ has trimmed length 3, and the branch above writes 2
                        // instead.
                        strInsertQuery = strInsertQuery + "" + strDirFile.Length.ToString() + ", ";
                    }

                    // FileVersion comes from the strVersion field, not from the row, and is the
                    // last value, so no comma follows it.
                    strInsertQuery = strInsertQuery + "'" + strVersion + "'";

                    strInsertQuery = strInsertQuery + ")";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + strInsertQuery, 3, 2);
                    }
                    // The command runs on the shared oleDB_Main connection, which was opened at
                    // the top of the method if needed.
                    objcmd.Connection = oleDB_Main;
                    objcmd.CommandText = strInsertQuery.ToString();
                    // The timeout comes from the intCommandTimeOut field.
                    objcmd.CommandTimeout = intCommandTimeOut;

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Query.. = " + strInsertQuery, 3, 2);
                    }
                    try
                    {
                        // Only a positive affected-row count counts as success.
                        if (objcmd.ExecuteNonQuery() > 0)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }

                        objcmd.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // An execute failure is logged, and result keeps its starting value of
                        // false.
                        clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) ExecuteNonQuery Ex: " + ex.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        // The shared connection is closed and disposed after every execute
                        // attempt, whether it succeeded or failed. The open-check at the top of
                        // the next call then finds it not open and calls
                        // Initiate_MainDB_Connection. If a value fails to convert earlier on, this
                        // block is never reached.
                        oleDB_Main.Close();
                        oleDB_Main.Dispose();
                    }
                }

            }
            catch (Exception exMain)
            {
                // The full exception text, including the stack trace, is logged here, unlike the
                // message-only logs above.
                clsLog.WriteLog("Excp(InsertPrimaryCatalogforTransBatch()) Qry Ex: " + exMain.ToString(), 0, 1);
            }

            // The timing and end markers are logged on both the success and the failure path.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string strTimeDiff = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("InsertPrimaryCatalogforTransBatch_Old1() => swPrepDB : " + strTimeDiff, 0, 1);

                clsLog.WriteLog("InsertPrimaryCatalogforTransBatch_Old1() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }

            return result;
        }

        /// <summary>
        /// Runs sQuery on a new connection built from sConnString and returns the first table of
        /// the filled DataSet, named tblName. It returns null when the connection or query fails.
        /// Callers must check for null, because no exception reaches them.
        /// </summary>
        private DataTable GetSplitData(string sConnString, string sQuery, string tblName)
        {
            DataSet ds = new DataSet();
            OleDbDataAdapter objadapt = null;
            DataTable pTable = null;

            // The timing is logged on both return paths below.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling GetSplitData() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            try
            {
                // This connection is separate from oleDB_Main, so the shared connection is left as
                // it was.
                using (OleDbConnection conn = new OleDbConnection(sConnString))
                {
                    OleDbCommand cmd = new OleDbCommand(sQuery, conn);

                    conn.Open();
                    objadapt = new OleDbDataAdapter(cmd);

                    try
                    {
                        // Errors from Fill are swallowed; the DataSet then has no tables, and null
                        // is returned below.
                        objadapt.Fill(ds, tblName);
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        // The adapter and connection are closed in finally, so a failed Fill still
                        // releases them before the using block ends.
                        objadapt.Dispose();
                        conn.Close();
                        conn.Dispose();
                    }
                }
                try
                {
                    // Fill with a table name adds that table first, so Tables[0] is the tblName
                    // result.
                    if (ds != null && ds.Tables != null && ds.Tables.Count > 0)
                    {
                        pTable = ds.Tables[0];
                    }
                }
                catch (Exception ex)
                {
                    pTable = null;
                }
                try
                {
                    // The DataSet is disposed after its table reference has been taken, and that
                    // table is what the method returns.
                    ds.Dispose();
                }
                catch (Exception ex)
                {
                }
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string strTimeDiff = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("GetSplitData() => swPrepDB : " + strTimeDiff, 0, 1);

                    clsLog.WriteLog("GetSplitData() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                // On this path pTable is the filled table, or null when Fill produced no tables.
                return pTable;
            }
            catch (Exception ex)
            {
                // Reached when the connection can't be created or opened; pTable is still null
                // here.
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string strTimeDiff = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("GetSplitData() => swPrepDB : " + strTimeDiff, 0, 1);

                    clsLog.WriteLog("GetSplitData() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                return pTable;
            }
        }
        #endregion

        #region Exec_Crudoperation_Tempdb
        /// <param name="Query">Insert,Update,Delete DirectQueries</param>
        private int Exec_Crudoperation_Tempdb(string Query)
        {
            // These two lines log the query on every call, whatever strNpLog is set to.
            clsLog.WriteLog("Calling Exec_Crudoperation_Tempdb()", 0, 2);
            clsLog.WriteLog("Exec_Crudoperation_Tempdb() - Query: " + Query, 0, 2);

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling Exec_Crudoperation_Tempdb() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            // 0 is returned when the command fails, and also when it succeeds but affects no rows,
            // so the return value alone doesn't tell these cases apart.
            int intReturnValue = 0;
            System.Data.OleDb.OleDbConnection objConn = null;
            System.Data.OleDb.OleDbCommand objcmd = null;

            try
            {
                // The connection string comes from rbCompress.xzip.TempDBConnectionString, not
                // from a parameter. Each call opens and closes its own connection.
                using (objConn = new System.Data.OleDb.OleDbConnection(rbCompress.xzip.TempDBConnectionString))
                {
                    objConn.Open();

                    using (objcmd = new System.Data.OleDb.OleDbCommand(Query, objConn))
                    {
                        // ExecuteNonQuery returns the number of rows the insert, update or delete
                        // affected.
                        intReturnValue = objcmd.ExecuteNonQuery();
                        objConn.Close();
                    }//command using 
                }//conn using
            }
            catch (Exception ex)
            {
                // Both the error and the failing query are logged, and the return value stays 0.
                clsLog.WriteLog("Excp(Exec_Crudoperation_Tempdb()) => Ex : " + ex.Message, 0, 2);
                clsLog.WriteLog("Excp(Exec_Crudoperation_Tempdb()) => Query : " + Query, 0, 2);
            }

            // The using blocks have already disposed both objects, so these calls change nothing.
            // If the connection couldn't be created, objConn is null and the resulting exception
            // is swallowed by the empty catch.
            try
            { objConn.Dispose(); objcmd.Dispose(); }
            catch { }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string strTimeDiff = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("Exec_Crudoperation_Tempdb() => swPrepDB : " + strTimeDiff, 0, 1);

                clsLog.WriteLog("Exec_Crudoperation_Tempdb() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            // Returns the affected-row count, or 0 after any failure.
            return intReturnValue;
        }
        #endregion
    }
}
