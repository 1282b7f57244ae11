/*
 * Inserts one row of a DataTable into the Catalog table through the shared OLE DB connection
 * oleDB_Main, and reports whether the database accepted it. The column list and the VALUES list
 * are built side by side, so the two optional columns, PatchName and Plugin, appear only when the
 * row holds text for them. Parameters are then added in that same order, with empty numeric cells
 * turned into 0 and the two date columns shaped according to intDBType. The connection is opened
 * on demand at the start and closed and disposed after the command runs, so each call opens it
 * again. The strNpLog setting chooses between a per-field trace in the log and a timing report
 * around the whole call.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.Win32;

using System.Security.AccessControl;
using System.Security.Principal;

using ScanLibrary;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Copies row number count of objDT into Catalog and returns true only when ExecuteNonQuery
        /// reports at least one affected row. It returns false on an empty insert, a failed command
        /// or any conversion error. count must be a valid row index; an out-of-range index throws
        /// inside the main try and ends in the outer catch, returning false. The row must have
        /// every column read below; a missing column also lands in that catch.
        /// </summary>
        private bool InsertPrimaryCatalogforTransBatch_Old(DataTable objDT, int count)
        {
            // Stays false unless the command runs and affects a row. Every early failure path,
            // whether a bad cell value, a missing column or a closed connection, leaves it false.
            bool isSuccess = false;
            // strNpLog chooses the logging mode. "Prep", "PrepP" and "True" write a trace line for
            // nearly every value bound below. "DB", "DB-PrepComp" and "DB-Prep" instead time the
            // call with swPrepDB. Any other value writes neither.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Start", 3, 2);

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling InsertPrimaryCatalogforTransBatch_Old() => Begin.", 0, 1);
                // Stopwatch.Start resumes without resetting. This method never resets swPrepDB, so
                // the time logged at the end covers all timed calls so far, not just this one.
                swPrepDB.Start();
            }

            try
            {
                // The finally block at the end closes and disposes oleDB_Main after each attempt.
                // That means a second call normally finds it not Open and goes through
                // Initiate_MainDB_Connection again.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception ex)
            {
                // A failure to open is only logged and the method carries on. The later
                // ExecuteNonQuery then fails and its own catch returns false.
                clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch-Ex() - Initiate_MainDB_Connection " + ex.Message.ToString(), 3, 2);
            }

            try
            {
                string strInsertQuery = string.Empty;

                OleDbCommand objcmd = new OleDbCommand();
                // The fixed leading columns, in the exact order in which parameters are added
                // below. OLE DB binds command parameters by position, not by their @ names, so any
                // column added, removed or moved here needs the same change in the VALUES list and
                // in the AddWithValue sequence.
                strInsertQuery = string.Format("INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ");

                // Checked three times with the same test: for the column name, the placeholder and
                // the parameter. That keeps the three in step. A null cell reads as "" through
                // DBNull.ToString and leaves the column out.
                if (!string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                    strInsertQuery += "[PatchName], ";

                strInsertQuery += "[FullPFolder], ";

                // Same rule as PatchName. With PatchName empty and Plugin set, the list runs ...
                // [Patch], [FullPFolder], [Plugin], [BackupLocation] ..., so the statement has 27,
                // 28 or 29 columns depending on these two cells.
                if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                    strInsertQuery += "[Plugin], ";

                strInsertQuery += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage])";

                // Placeholders in the same order as the column list above. Each optional
                // placeholder sits in the same relative slot as its column.
                strInsertQuery += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";

                if (!string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                    strInsertQuery += "@PatchName, ";

                strInsertQuery += "@FullPFolder, ";

                if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                    strInsertQuery += "@Plugin, ";

                strInsertQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage)";
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("InsertPrimaryCatalogforTransBatch_MDB() --> query : " + strInsertQuery, 3, 2);
                // This trace line parses DateStamp even when intDBType is 0. With tracing on, an
                // unparsable date throws here and the method returns false before any insert.
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DateStamp = " + Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt").ToString(), 3, 2);
                // With intDBType 0 the DateStamp cell's text is passed through unchanged. Any
                // other value parses it and re-formats it as "MM/dd/yyyy h:mm:ss tt" with the
                // invariant culture, so the month comes first whatever the machine's regional
                // settings are.
                if (intDBType == 0)
                    objcmd.Parameters.AddWithValue("@DateStamp", objDT.Rows[count]["DateStamp"].ToString());
                else
                    objcmd.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(objDT.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
                // The numeric columns follow one pattern: an empty cell, including a DBNull one,
                // binds 0, and any other text is converted. Non-numeric text such as "abc" raises
                // FormatException, skips the insert and reaches the outer catch.
                if (objDT.Rows[count]["SetNameID"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SetNameID = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@SetNameID", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SetNameID = " + objDT.Rows[count]["SetNameID"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objDT.Rows[count]["SetNameID"].ToString()));
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Extension = " + objDT.Rows[count]["Extension"].ToString(), 3, 2);
                // Text columns such as Extension are bound as their string form with no default.
                // An empty cell becomes an empty string, not 0.
                objcmd.Parameters.AddWithValue("@Extension", objDT.Rows[count]["Extension"].ToString());
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - File = " + objDT.Rows[count]["File"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@File", objDT.Rows[count]["File"].ToString());
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Restore = 0", 3, 2);
                // Restore is bound as 0 for every row; the table's Restore cell is never read.
                objcmd.Parameters.AddWithValue("@Restore", 0);

                if (objDT.Rows[count]["Status"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Status = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@Status", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Status = " + objDT.Rows[count]["Status"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@Status", Convert.ToInt32(objDT.Rows[count]["Status"].ToString()));
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Attributes = " + objDT.Rows[count]["Attributes"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@Attributes", objDT.Rows[count]["Attributes"].ToString());
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Filename = " + objDT.Rows[count]["Filename"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@Filename", objDT.Rows[count]["Filename"].ToString());

                if (objDT.Rows[count]["StoreMethod"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreMethod = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@StoreMethod", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreMethod = " + objDT.Rows[count]["StoreMethod"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objDT.Rows[count]["StoreMethod"].ToString()));
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - StoreName = " + objDT.Rows[count]["StoreName"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@StoreName", objDT.Rows[count]["StoreName"].ToString());

                if (objDT.Rows[count]["LongPathID"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LongPathID = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@LongPathID", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LongPathID = " + objDT.Rows[count]["LongPathID"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@LongPathID", Convert.ToInt32(objDT.Rows[count]["LongPathID"].ToString()));
                }

                if (objDT.Rows[count]["OrigSize"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - OrigSize = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@OrigSize", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - OrigSize = " + objDT.Rows[count]["OrigSize"].ToString(), 3, 2);
                    // OrigSize and PrepSize use Int64, so sizes above 2,147,483,647 bytes convert.
                    // The other numeric columns use Int32 and overflow beyond that.
                    objcmd.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objDT.Rows[count]["OrigSize"].ToString()));
                }

                if (objDT.Rows[count]["PrepSize"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepSize = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@PrepSize", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepSize = " + objDT.Rows[count]["PrepSize"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objDT.Rows[count]["PrepSize"].ToString()));
                }

                if (objDT.Rows[count]["PrepResult"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepResult = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@PrepResult", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PrepResult = " + objDT.Rows[count]["PrepResult"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objDT.Rows[count]["PrepResult"].ToString()));
                }

                if (objDT.Rows[count]["TrfResult"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - TrfResult = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@TrfResult", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - TrfResult = " + objDT.Rows[count]["TrfResult"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objDT.Rows[count]["TrfResult"].ToString()));
                }

                if (objDT.Rows[count]["EncryptMethod"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - EncryptMethod = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@EncryptMethod", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - EncryptMethod = " + objDT.Rows[count]["EncryptMethod"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objDT.Rows[count]["EncryptMethod"].ToString()));
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - SubFolder = " + objDT.Rows[count]["SubFolder"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@SubFolder", objDT.Rows[count]["SubFolder"].ToString());

                // Patch is numeric and gets the empty-to-0 rule. PatchName, further down, is text
                // and is simply left out when empty.
                if (objDT.Rows[count]["Patch"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Patch = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@Patch", 0);
                }
                else
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Patch = " + objDT.Rows[count]["Patch"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@Patch", Convert.ToInt32(objDT.Rows[count]["Patch"].ToString()));
                }

                // Must stay exactly where it is, after @Patch and before @FullPFolder. This
                // mirrors the SQL built above, because OLE DB matches parameters to placeholders
                // by position.
                if (!string.IsNullOrEmpty(objDT.Rows[count]["PatchName"].ToString()))
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchName = " + objDT.Rows[count]["PatchName"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@PatchName", objDT.Rows[count]["PatchName"].ToString());
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - FullPFolder = " + objDT.Rows[count]["FullPFolder"].ToString(), 3, 2);
                // FullPFolder is always present and always bound, between the optional PatchName
                // and Plugin slots.
                objcmd.Parameters.AddWithValue("@FullPFolder", objDT.Rows[count]["FullPFolder"].ToString());

                // Bound only when non-empty, in the slot after FullPFolder and before
                // BackupLocation, matching the Plugin column and placeholder.
                if (!string.IsNullOrEmpty(objDT.Rows[count]["Plugin"].ToString()))
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Plugin = " + objDT.Rows[count]["Plugin"].ToString(), 3, 2);
                    objcmd.Parameters.AddWithValue("@Plugin", objDT.Rows[count]["Plugin"].ToString());
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - BackupLocation = " + objDT.Rows[count]["BackupLocation"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@BackupLocation", objDT.Rows[count]["BackupLocation"].ToString());

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DependentFolder = " + objDT.Rows[count]["DependentFolder"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@DependentFolder", objDT.Rows[count]["DependentFolder"].ToString());

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - DependentSN = " + objDT.Rows[count]["DependentSN"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@DependentSN", objDT.Rows[count]["DependentSN"].ToString());

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ModifiedDate = " + Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt").ToString(), 3, 2);
                // Same date handling as DateStamp: raw text when intDBType is 0, otherwise
                // re-formatted with the invariant culture.
                if (intDBType == 0)
                    objcmd.Parameters.AddWithValue("@ModifiedDate", objDT.Rows[count]["ModifiedDate"].ToString());
                else
                    objcmd.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(objDT.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));

                if (objDT.Rows[count]["PatchResult"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchResult = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@PatchResult", 0);
                }
                else
                {
                    // The trace line converts PatchResult before logging it. With tracing on, a
                    // non-numeric value fails on this line rather than on the binding below; the
                    // result is the same either way, false.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PatchResult = " + Convert.ToInt32(objDT.Rows[count]["PatchResult"].ToString()), 3, 2);
                    objcmd.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objDT.Rows[count]["PatchResult"].ToString()));
                }

                if (objDT.Rows[count]["LPathID"].ToString() == "")
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LPathID = 0", 3, 2);
                    objcmd.Parameters.AddWithValue("@LPathID", 0);
                }
                else
                {
                    // LPathID is bound separately from LongPathID above. Both default to 0 when
                    // empty.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - LPathID = " + Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()), 3, 2);
                    objcmd.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objDT.Rows[count]["LPathID"].ToString()));
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - PartialPurge = " + objDT.Rows[count]["PartialPurge"].ToString(), 3, 2);
                // PartialPurge and ProcessStage have no empty-to-0 rule. They are passed as text
                // unchanged, so an empty cell binds an empty string.
                objcmd.Parameters.AddWithValue("@PartialPurge", objDT.Rows[count]["PartialPurge"].ToString());
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ProcessStage = " + objDT.Rows[count]["ProcessStage"].ToString(), 3, 2);
                objcmd.Parameters.AddWithValue("@ProcessStage", objDT.Rows[count]["ProcessStage"].ToString());

                // The connection is attached only after all parameters are added. Building the
                // parameters does not touch the database, so a bad cell fails before any use of
                // oleDB_Main.
                objcmd.Connection = oleDB_Main;
                objcmd.CommandText = strInsertQuery;
                // CommandTimeout is in seconds.
                objcmd.CommandTimeout = intCommandTimeOut;
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - Query.. = " + strInsertQuery, 3, 2);
                try
                {
                    // res is the provider's count of affected rows; a single INSERT normally
                    // yields 1. A result of 0 counts as failure just like an exception.
                    int res = objcmd.ExecuteNonQuery();
                    objcmd.Dispose();
                    if (res > 0) { isSuccess = true; } else { isSuccess = false; }
                }
                catch (Exception ex)
                {
                    // Failures here are logged with level 0 and the message only, then reported
                    // through the return value rather than rethrown.
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPrimaryCatalogforTransBatch() - ExecuteNonQuery Ex = " + ex.Message.ToString(), 0, 2);
                    isSuccess = false;
                }
                finally
                {
                    // Runs whether or not ExecuteNonQuery succeeded. oleDB_Main is shared, so
                    // after this line it is closed and disposed for everyone, and the next call
                    // reopens it through the state check at the top. This block is reached only
                    // once execution gets to the inner try. A conversion error earlier goes
                    // straight to the outer catch and leaves the connection as it was.
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Catches failures in building the statement and parameters, such as a missing
                // column, a bad index or a bad number or date. It logs the full exception text,
                // and isSuccess stays false.
                clsLog.WriteLog("[Debug] InsertPrimaryCatalogforTransBatch() - Qry Ex = " + ex.ToString(), 0, 2);
            }

            // The timing report runs after both success and failure, so its time includes failed
            // attempts.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                // swPrepDB.Elapsed is a TimeSpan and is turned into text by
                // FormattedTimeFromMilliSecond before logging.
                String tspt = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() => swPrepDB : " + tspt, 0, 1);


                clsLog.WriteLog("InsertPrimaryCatalogforTransBatch() => End.", 0, 1);
                // A blank log line that separates this call's timing block from the next entry.
                clsLog.WriteLog(" ", 0, 1);
            }

            // True only when the insert ran and affected at least one row. Callers should treat
            // false as "row not stored" whatever the cause, because the exception itself is only
            // logged.
            return isSuccess;
        }
    }
}
