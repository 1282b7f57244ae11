/*
 * Copies a batch of catalog rows into the Catalog_Temp table of an OLE DB database during the
 * prepare stage, building one parameterised INSERT for each fetched row.
 * InsertCatalogforPerpBatch_MDB fetches the rows through GetCatalogRecordsforBatch. Before each
 * insert it calls RemoveCatalogTempEntries, which clears an older entry with the same set,
 * subfolder and file or store name. The method shares state with the rest of ScanEngine: it resets
 * and grows Total_OrgSize, reads TempSpaces as a size limit in KB, checks sBackupProgressStatus
 * for a cancel, sets bTransTmr when cancelled, and records certain database errors in
 * sPrep_DBError. Inserts run under lockthis, and the value of strNpLog decides which debug and
 * timing lines are logged.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Runtime;
using System.Data.OleDb;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Delimon.Win32.IO;
using Xceed.FileSystem;
using Xceed.Compression;
using Xceed.Zip;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region بسم الله الرحمن الرحيم
        //############################# All Perpare functions ###################################
        /* Functions to save Catalog file into Prep */

        // June-13-2017 catSQL and catQueue files needs to be saved after split done by Plugin. Split needs to be added in Database catalog file. Else Restore will fail.
        // June-12-2017 -- Copy Function -- Convert to Locadid and catalog split
        private bool InsertCatalogforPerpBatch_MDB(string sConnString, long BatchCount, long SetNameID, string Active_TransDB_Name, string sTempDBName, String DB_Path, bool IsScanCompleted)
        {

            // The three strNpLog values "Prep", "PrepP" and "True" turn on the step-by-step and
            // per-field debug lines used throughout this method. Any other value leaves those
            // lines out.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: Begin", (int)enTrace.Detail, (int)enModule.ScanDll);
            }

            // The values "DB", "DB-PrepComp" and "DB-Prep" turn on timing of the whole call with
            // swPrepDB instead. strNpLog holds a single string, so timing and per-field logging
            // never run in the same call.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB() => Begin.", (int)enTrace.Detail, (int)enModule.ScanEngine);
                // Stopwatch.Start continues from the elapsed time the stopwatch already holds. The
                // figure logged at each exit therefore covers this call plus any earlier timed
                // calls, unless the stopwatch was reset in between. Every return path below stops
                // it again when the same flag values are set.
                swPrepDB.Start();
            }

            // Reset on every call, so the queue-limit check below adds up only the sizes of rows
            // in this batch, not those of earlier batches.
            Total_OrgSize = 0;
            try
            {
                // This line is written at Debug trace level whatever strNpLog holds, unlike the
                // detail lines around it.
                clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...", (int)enTrace.Debug, (int)enModule.ScanDll);
                // The using block disposes the connection on every path, including each return and
                // the outer catch. The connection itself is opened only when there are rows to
                // insert.
                using (OleDbConnection MyOleDbConn = new OleDbConnection(sConnString))
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        // The regex hides the value of any password or pwd key, matched without
                        // regard to case, up to the next semicolon. For example "Data
                        // Source=x.mdb;Jet OLEDB:Database Password=abc" is logged as "Data
                        // Source=x.mdb;Jet OLEDB:Database Password=*****".
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...sConnString = " + Regex.Replace(sConnString, @"(?i)(password|pwd)\s*=[^;]*", "$1=*****"), (int)enTrace.Detail, (int)enModule.ScanDll);
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...BatchCount = " + BatchCount.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...SetNameID = " + SetNameID.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...Active_TransDB_Name = " + Active_TransDB_Name.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...sTempDBName = " + sTempDBName.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...DB_Path = " + DB_Path.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...IsScanCompleted = " + IsScanCompleted.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        // IsResumeLast is a field, not a parameter. It is logged with the
                        // parameters because it decides below whether the prepared-byte counter
                        // gets seeded.
                        clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB()...IsResumeLast = " + IsResumeLast.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                    }

                    // Sept-27-2017 incremental values of bytes prepared were accumulating into lngBytesPrepared
                    if (IsResumeLast && mlngBytesPrepared <= 0)
                    {
                        // On a resumed run the counter is seeded from lngBytesPrepared only while
                        // mlngBytesPrepared is zero or negative. Once it is positive, later calls
                        // for further batches leave it alone and do not copy the value a second
                        // time.
                        mlngBytesPrepared = lngBytesPrepared;
                    }

                    DataTable dtCatTemp = new DataTable();
                    // The table returned by GetCatalogRecordsforBatch replaces the empty one just
                    // created. A null or empty result sends control to the else branch, which
                    // instead checks whether Catalog_Temp already holds rows for this set.
                    dtCatTemp = GetCatalogRecordsforBatch(sConnString, BatchCount, SetNameID, Active_TransDB_Name, sTempDBName, DB_Path, IsScanCompleted);
                    string sInsertQuery = "";
                    if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                    {
                        // Opened only at this point, so a batch with nothing to insert never opens
                        // this connection.
                        MyOleDbConn.Open();
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB() --> Insertion in progress.", (int)enTrace.Detail, (int)enModule.ScanDll);
                        }

                        // Each row is inserted by its own command and no transaction is used here.
                        // Rows inserted before a failure or a cancel therefore stay in
                        // Catalog_Temp.
                        for (int i = 0; i < dtCatTemp.Rows.Count; ++i)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                // sBackupProgressStatus is read again before every row, so a
                                // cancel set while the loop runs stops it at the next row
                                // boundary.
                                clsLog.WriteLog("Debug InsertCatalogforPerpBatch_MDB(): sBackupProgressStatus --> " + sBackupProgressStatus.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                            }

                            // Parallel Data Transfer Thread [April-7-2017] -- Added update of LPathID, TrfResult and PrepResult in Catalog
                            // Using only one global flag to track backup process status
                            if (sBackupProgressStatus != "Cancel")
                            {
                                // These four values are the key that RemoveCatalogTempEntries uses
                                // to clear an older copy of this row before the insert.
                                Int64 CatSetNameID = 0;
                                String CatStoreName = string.Empty;
                                String CatFilename = string.Empty;
                                String CatSubFolder = string.Empty;

                                // An empty SetNameID gives 0, the same value @SetNameID receives
                                // below. This parse runs outside the per-row try, so a non-numeric
                                // SetNameID ends the whole batch through the outer catch, which
                                // returns false.
                                if (dtCatTemp.Rows[i]["SetNameID"].ToString() == "")
                                    CatSetNameID = 0;
                                else
                                    CatSetNameID = Convert.ToInt32(dtCatTemp.Rows[i]["SetNameID"].ToString());

                                CatStoreName = dtCatTemp.Rows[i]["StoreName"].ToString();
                                CatFilename = dtCatTemp.Rows[i]["Filename"].ToString();
                                CatSubFolder = dtCatTemp.Rows[i]["SubFolder"].ToString();

                                // The column list is rebuilt for every row because PatchName and
                                // Plugin are included only when the row has a non-empty value for
                                // them. When a column is left out, the new row gets whatever the
                                // table supplies for it by default.
                                sInsertQuery = "INSERT INTO [Catalog_Temp] ([CatID], [DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                                // DBNull converts to an empty string, so a null PatchName is
                                // treated the same as an empty one and the column is left out.
                                if (!String.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString()))
                                    sInsertQuery += "[PatchName], ";

                                // FullPFolder is always included; only PatchName just before it
                                // and Plugin just after it are optional.
                                sInsertQuery += "[FullPFolder], ";

                                // Plugin follows the same rule as PatchName, and the same test is
                                // repeated when its placeholder and parameter are added.
                                if (!String.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                    sInsertQuery += "[Plugin], ";

                                sInsertQuery += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [Split], [BitBackupModule], [CloudBackupLocation], [S3ID], [ODID], [GDID], [OneDriveFileID], [GoogleDriveFileID], [ExchFileName])";

                                // The placeholder list must follow the column list exactly,
                                // including the same optional entries, because OleDb binds
                                // parameters to placeholders by position rather than by name. The
                                // parameters added below follow the same order.
                                sInsertQuery += " Values (@CatID, @DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                                // This is the same test used for the column list, so the number of
                                // columns and the number of values always agree for this row.
                                if (!String.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString()))
                                    sInsertQuery += "@PatchName, ";

                                sInsertQuery += "@FullPFolder, ";

                                if (!String.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                    sInsertQuery += "@Plugin, ";

                                // The finished statement has 37 columns and 37 values when
                                // PatchName and Plugin are both empty, and 39 of each when both
                                // are set.
                                sInsertQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @Split, @BitBackupModule, @CloudBackupLocation, @S3ID, @ODID, @GDID, @OneDriveFileID, @GoogleDriveFileID, @ExchFileName)";

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: Query = " + sInsertQuery.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                }

                                // The using block disposes the command after every row, whether
                                // the row was inserted, skipped for the queue limit, or failed.
                                using (OleDbCommand objCommand = new OleDbCommand(sInsertQuery, MyOleDbConn))
                                {
                                    try
                                    {
                                        // The ID of the fetched row becomes CatID. An empty or
                                        // non-numeric ID makes Convert.ToInt32 throw. The catch
                                        // below logs the error, this row is not inserted, and the
                                        // loop moves on to the next row.
                                        objCommand.Parameters.AddWithValue("@CatID", Convert.ToInt32(dtCatTemp.Rows[i]["ID"].ToString()));   // CatID
                                        // DateStamp, like ModifiedDate further down, is passed as
                                        // text, leaving conversion to the column's type to the
                                        // provider.
                                        objCommand.Parameters.AddWithValue("@DateStamp", dtCatTemp.Rows[i]["DateStamp"].ToString());  // DateStamp
                                        if (dtCatTemp.Rows[i]["SetNameID"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@SetNameID", 0);   // SetNameID [ refers to CatTemp ID ]
                                        else
                                            objCommand.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(dtCatTemp.Rows[i]["SetNameID"].ToString()));   // SetNameID [ refers to CatTemp ID ]
                                        objCommand.Parameters.AddWithValue("@Extension", dtCatTemp.Rows[i]["Extension"].ToString());   // Extension

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @SetNameID = " + dtCatTemp.Rows[i]["SetNameID"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @Extension = " + dtCatTemp.Rows[i]["Extension"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        objCommand.Parameters.AddWithValue("@File", dtCatTemp.Rows[i]["File"].ToString());   // File

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @File = " + dtCatTemp.Rows[i]["File"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        // Restore is always written as 0 for a newly prepared
                                        // entry, whatever the source row holds.
                                        objCommand.Parameters.AddWithValue("@Restore", 0);   // Restore
                                        // The numeric columns all follow one rule: an empty value
                                        // becomes 0 and anything else is parsed. A value that does
                                        // not parse throws into the catch below, and the row is
                                        // dropped.
                                        if (dtCatTemp.Rows[i]["Status"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@Status", 0);   // Status by Default when entry is record is inserted.
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@Status", Convert.ToInt32(dtCatTemp.Rows[i]["Status"].ToString()));   // Status

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @Status = " + dtCatTemp.Rows[i]["Status"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        objCommand.Parameters.AddWithValue("@Attributes", dtCatTemp.Rows[i]["Attributes"].ToString());  // Attributes
                                        objCommand.Parameters.AddWithValue("@Filename", dtCatTemp.Rows[i]["Filename"].ToString());  // Filename

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @Attributes = " + dtCatTemp.Rows[i]["Attributes"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @Filename = " + dtCatTemp.Rows[i]["Filename"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        if (dtCatTemp.Rows[i]["StoreMethod"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@StoreMethod", 0);  // StoreMethod
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(dtCatTemp.Rows[i]["StoreMethod"].ToString()));  // StoreMethod

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @StoreMethod = " + dtCatTemp.Rows[i]["StoreMethod"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        objCommand.Parameters.AddWithValue("@StoreName", dtCatTemp.Rows[i]["StoreName"].ToString());  // StoreName

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @StoreName = " + dtCatTemp.Rows[i]["StoreName"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        if (dtCatTemp.Rows[i]["LongPathID"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@LongPathID", 0);   // LongPathID
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@LongPathID", Convert.ToInt32(dtCatTemp.Rows[i]["LongPathID"].ToString()));  // LongPathID

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @LongPathID = " + dtCatTemp.Rows[i]["LongPathID"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        // OrigSize is parsed as Int64, so sizes beyond the Int32
                                        // range are kept; PrepSize below is parsed the same way.
                                        if (dtCatTemp.Rows[i]["OrigSize"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@OrigSize", 0);  // OrigSize
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(dtCatTemp.Rows[i]["OrigSize"].ToString()));  // OrigSize

                                            // The running total grows before the queue-limit
                                            // check, so the current row's own size counts toward
                                            // the limit that decides whether this row is inserted.
                                            // An empty size adds nothing.
                                            Total_OrgSize = Total_OrgSize + Convert.ToInt64(dtCatTemp.Rows[i]["OrigSize"].ToString());

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @OrigSize = " + dtCatTemp.Rows[i]["OrigSize"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        if (dtCatTemp.Rows[i]["PrepSize"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@PrepSize", 0);  // PrepSize
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(dtCatTemp.Rows[i]["PrepSize"].ToString()));  // PrepSize

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @PrepSize = " + dtCatTemp.Rows[i]["PrepSize"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        // Parallel Data Transfer Thread [April-7-2017]
                                        if (dtCatTemp.Rows[i]["PrepResult"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@PrepResult", 0);  // PrepResult
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(dtCatTemp.Rows[i]["PrepResult"].ToString()));  // PrepResult

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @PrepResult = " + dtCatTemp.Rows[i]["PrepResult"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        if (dtCatTemp.Rows[i]["TrfResult"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@TrfResult", 0);  // TrfResult
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(dtCatTemp.Rows[i]["TrfResult"].ToString()));  // TrfResult

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @TrfResult = " + dtCatTemp.Rows[i]["TrfResult"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        if (dtCatTemp.Rows[i]["EncryptMethod"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@EncryptMethod", 0);   // EncryptMethod
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(dtCatTemp.Rows[i]["EncryptMethod"].ToString()));  // EncryptMethod

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @EncryptMethod = " + dtCatTemp.Rows[i]["EncryptMethod"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        objCommand.Parameters.AddWithValue("@SubFolder", dtCatTemp.Rows[i]["SubFolder"].ToString()); // SubFolder

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @SetNameID = " + dtCatTemp.Rows[i]["SetNameID"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        if (dtCatTemp.Rows[i]["Patch"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@Patch", 0);   // Patch
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@Patch", Convert.ToInt32(dtCatTemp.Rows[i]["Patch"].ToString()));  // Patch

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @Patch = " + dtCatTemp.Rows[i]["Patch"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        // The parameter is added only when PatchName is non-empty,
                                        // matching the optional column and placeholder added when
                                        // the query was built.
                                        if (!String.IsNullOrEmpty(dtCatTemp.Rows[i]["PatchName"].ToString()))
                                        {
                                            objCommand.Parameters.AddWithValue("@PatchName", dtCatTemp.Rows[i]["PatchName"].ToString());

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @PatchName = " + dtCatTemp.Rows[i]["PatchName"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        // The text columns from here on are copied without checks.
                                        // A null in the source row becomes an empty string here,
                                        // because ToString on DBNull gives an empty string.
                                        objCommand.Parameters.AddWithValue("@FullPFolder", dtCatTemp.Rows[i]["FullPFolder"].ToString());  // FullPFolder

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @FullPFolder = " + dtCatTemp.Rows[i]["FullPFolder"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        // Sept-27-2017 Wasabi PV - where storage = aws s3, need to save Plugin if any in record.
                                        if (!String.IsNullOrEmpty(dtCatTemp.Rows[i]["Plugin"].ToString()))
                                        {
                                            // This uses the same condition as the Plugin column
                                            // and placeholder, so all three stay in step.
                                            objCommand.Parameters.AddWithValue("@Plugin", dtCatTemp.Rows[i]["Plugin"].ToString());

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @Plugin = " + dtCatTemp.Rows[i]["Plugin"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        objCommand.Parameters.AddWithValue("@BackupLocation", dtCatTemp.Rows[i]["BackupLocation"].ToString());  // BackupLocation

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @BackupLocation = " + dtCatTemp.Rows[i]["BackupLocation"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        objCommand.Parameters.AddWithValue("@DependentFolder", dtCatTemp.Rows[i]["DependentFolder"].ToString()); // DependentFolder

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @DependentFolder = " + dtCatTemp.Rows[i]["DependentFolder"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        objCommand.Parameters.AddWithValue("@DependentSN", dtCatTemp.Rows[i]["DependentSN"].ToString());  // DependentSN

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @DependentSN = " + dtCatTemp.Rows[i]["DependentSN"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        objCommand.Parameters.AddWithValue("@ModifiedDate", dtCatTemp.Rows[i]["ModifiedDate"].ToString());  // ModifiedDate

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @ModifiedDate = " + dtCatTemp.Rows[i]["ModifiedDate"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        if (dtCatTemp.Rows[i]["PatchResult"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@PatchResult", 0);   // PatchResult
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(dtCatTemp.Rows[i]["PatchResult"].ToString()));  // PatchResult

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @PatchResult = " + dtCatTemp.Rows[i]["PatchResult"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        if (dtCatTemp.Rows[i]["LPathID"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@LPathID", 0);   // LPathID
                                        else
                                        {
                                            objCommand.Parameters.AddWithValue("@LPathID", Convert.ToInt32(dtCatTemp.Rows[i]["LPathID"].ToString()));  // LPathID

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @LPathID = " + dtCatTemp.Rows[i]["LPathID"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            }
                                        }

                                        objCommand.Parameters.AddWithValue("@PartialPurge", dtCatTemp.Rows[i]["PartialPurge"].ToString());  // PartialPurge

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @PartialPurge = " + dtCatTemp.Rows[i]["PartialPurge"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        objCommand.Parameters.AddWithValue("@ProcessStage", dtCatTemp.Rows[i]["ProcessStage"].ToString());  // ProcessStage

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: @ProcessStage = " + dtCatTemp.Rows[i]["ProcessStage"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);

                                            // TempSpaces and the running total are logged here so
                                            // the queue-limit decision just below can be traced.
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: TempSpaces = " + TempSpaces.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                            clsLog.WriteLog("[Debug-Prep] - InsertCatalogforPerpBatch_MDB: Total_OrgSize = " + Total_OrgSize.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                        }

                                        // Split is converted from the column value itself rather
                                        // than from its text, so it reaches the database as a true
                                        // boolean.
                                        objCommand.Parameters.AddWithValue("@Split", Convert.ToBoolean(dtCatTemp.Rows[i]["Split"]));  // Split
                                        objCommand.Parameters.AddWithValue("@BitBackupModule", dtCatTemp.Rows[i]["BitBackupModule"].ToString());  // BitBackupModule
                                        objCommand.Parameters.AddWithValue("@CloudBackupLocation", dtCatTemp.Rows[i]["CloudBackupLocation"].ToString());  // CloudBackupLocation

                                        // S3ID, ODID and GDID use the same empty-means-0 rule as
                                        // the other numeric columns; the file ID columns after
                                        // them are passed as text.
                                        if (dtCatTemp.Rows[i]["S3ID"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@S3ID", 0);  // S3ID
                                        else
                                            objCommand.Parameters.AddWithValue("@S3ID", Convert.ToInt32(dtCatTemp.Rows[i]["S3ID"].ToString()));  // S3ID

                                        if (dtCatTemp.Rows[i]["ODID"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@ODID", 0);  // ODID
                                        else
                                            objCommand.Parameters.AddWithValue("@ODID", Convert.ToInt32(dtCatTemp.Rows[i]["ODID"].ToString()));  // ODID

                                        if (dtCatTemp.Rows[i]["GDID"].ToString() == "")
                                            objCommand.Parameters.AddWithValue("@GDID", 0);  // GDID
                                        else
                                            objCommand.Parameters.AddWithValue("@GDID", Convert.ToInt32(dtCatTemp.Rows[i]["GDID"].ToString()));  // GDID

                                        objCommand.Parameters.AddWithValue("@OneDriveFileID", dtCatTemp.Rows[i]["OneDriveFileID"].ToString());  // OneDriveFileID
                                        objCommand.Parameters.AddWithValue("@GoogleDriveFileID", dtCatTemp.Rows[i]["GoogleDriveFileID"].ToString());  // GoogleDriveFileID
                                        objCommand.Parameters.AddWithValue("@ExchFileName", dtCatTemp.Rows[i]["ExchFileName"].ToString());  // ExchFileName

                                        // 1-May-2018, Added as in case of Semi & Multiple Scan - Semi Scan is not picking max MB value for Queue limit which is causing backup to run forever!
                                        // TempSpaces comes from Common Key for Queue-limit.
                                        if (TempSpaces > 0)
                                        {
                                            // Errors in this branch, from the limit check, the
                                            // removal or the insert, are handled by the catch just
                                            // below and never reach the row-level catch further
                                            // down.
                                            try
                                            {
                                                double total_OrgSize_KB = 0;

                                                if (Total_OrgSize > 0)
                                                {
                                                    // Total_OrgSize is in bytes and TempSpaces is in KB,
                                                    // so the total is scaled down before comparing. For
                                                    // example, a running total of 3,145,728 bytes gives
                                                    // 3072 KB.
                                                    total_OrgSize_KB = Total_OrgSize / 1024;      // convert bytes to KB to KB to match with Queue limit
                                                }
                                                else
                                                {
                                                    total_OrgSize_KB = 0;
                                                }

                                                // The comparison is strict, so with TempSpaces 3072
                                                // and a total of 3072 KB the row is skipped. Skipped
                                                // rows still add to the total, so once it reaches
                                                // the limit every later row in the batch is skipped
                                                // as well, unless a negative size lowers the total
                                                // again.
                                                if (total_OrgSize_KB < TempSpaces)
                                                {
                                                    // The older entry is removed before the insert and
                                                    // outside the lock. A failure there is only logged
                                                    // inside RemoveCatalogTempEntries, so the insert
                                                    // still runs.
                                                    RemoveCatalogTempEntries(CatSetNameID, CatSubFolder, CatFilename, CatStoreName, sConnString);
                                                    // lockthis serialises this insert with any other
                                                    // code that locks the same object, so only one of
                                                    // them writes at a time.
                                                    lock (lockthis)
                                                    {
                                                        // ExecuteNonQuery writes the row. The explicit
                                                        // Dispose is repeated when the using block ends,
                                                        // which a command allows.
                                                        objCommand.ExecuteNonQuery();
                                                        objCommand.Dispose();
                                                        // Application.DoEvents processes pending window
                                                        // messages while the lock is still held.
                                                        Application.DoEvents();
                                                    }
                                                }
                                                else
                                                {
                                                    // A skipped row is only logged. It is neither
                                                    // removed nor inserted, nothing reports it to the
                                                    // caller, and the method still returns true.
                                                    clsLog.WriteLog("File skipped for Queue limit [total_OrgSizde_KB] = " + total_OrgSize_KB.ToString(), (int)enTrace.Debug, (int)enModule.ScanDll);
                                                    clsLog.WriteLog("File skipped for Queue limit [TempSpaces] = " + TempSpaces.ToString(), (int)enTrace.Debug, (int)enModule.ScanDll);
                                                    clsLog.WriteLog("File skipped for Queue limit [FileName] = " + dtCatTemp.Rows[i]["Filename"].ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Only messages containing one of these three
                                                // phrases, compared in lower case, are saved to
                                                // sPrep_DBError and written to the session info.
                                                // Every error is logged, and the loop goes on with
                                                // the next row.
                                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    sPrep_DBError = ex.Message.ToString();
                                                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                                                }
                                                clsLog.WriteLog("[InsertCatalogforPrepBatch_Mdb] Queue limit [Error] : " + ex.Message.ToString(), (int)enTrace.Detail, (int)enModule.ScanEngine);
                                            }
                                        }
                                        else
                                        {
                                            // Without a queue limit (TempSpaces zero or below)
                                            // every row goes through removal and insert.
                                            // Total_OrgSize is still summed above but never
                                            // checked, and errors here fall to the catch below.
                                            RemoveCatalogTempEntries(CatSetNameID, CatSubFolder, CatFilename, CatStoreName, sConnString);
                                            lock (lockthis)
                                            {
                                                objCommand.ExecuteNonQuery();
                                                objCommand.Dispose();
                                                Application.DoEvents();
                                            }
                                        }


                                    }
                                    catch(Exception ex)
                                    {
                                        // This catches failures from parsing the row values and
                                        // from the no-limit insert path. The same three phrases
                                        // are saved for the session info, the error is logged, and
                                        // the next row is tried.
                                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sPrep_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                                        }
                                        clsLog.WriteLog("Error(InsertCatalogforPerpBatch_MDB) - " + ex.Message.ToString(), (int)enTrace.Detail, (int)enModule.ScanEngine);
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    // A cancel sets bTransTmr, drops the fetched table and leaves
                                    // the loop, keeping the rows already inserted. Control then
                                    // goes to the cleanup, and the method returns true.
                                    bTransTmr = true;
                                    i = 0;
                                    dtCatTemp = null;
                                    break;
                                }
                                catch (Exception)
                                {
                                }
                                bTransTmr = true;
                                break;
                            }

                        }
                       

                        // Cleanup failures are swallowed so they cannot turn a finished batch into
                        // a false result. After a cancel dtCatTemp is null, and the exception
                        // Dispose then raises is absorbed by the inner catch.
                        try
                        {
                            // The connection is closed explicitly here; the enclosing using block
                            // disposes it again on exit, which a connection allows.
                            MyOleDbConn.Close();
                            MyOleDbConn.Dispose();

                            try
                            {
                                dtCatTemp.Dispose();
                            }
                            catch (Exception)
                            { }
                        }
                        catch (Exception)
                        { }

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB() --> Insertion completed.", (int)enTrace.Detail, (int)enModule.ScanDll);
                        }

                        if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                        {
                            swPrepDB.Stop();
                            string sLog = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                            clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => swPrepDB : " + sLog, (int)enTrace.Detail, (int)enModule.ScanEngine);
                            clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => End.", (int)enTrace.Detail, (int)enModule.ScanEngine);
                            clsLog.WriteLog(" ", (int)enTrace.Detail, (int)enModule.ScanEngine);
                        }
                        // True is returned once the loop ends, whether rows were inserted, skipped
                        // for the queue limit, failed one by one, or the run was cancelled.
                        return true;
                    }
                    else
                    {
                        string sSelQuery = string.Empty;
                        // No rows were fetched, so the result now depends on whether Catalog_Temp
                        // already holds at least one entry for this set. SetNameID is a number, so
                        // it is joined into the query text directly.
                        sSelQuery = "SELECT TOP 1 * FROM [Catalog_Temp] WHERE [SetNameID] = " + SetNameID + " ORDER BY [ID]";
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Query[sConnString] = " + Regex.Replace(sConnString, @"(?i)(password|pwd)\s*=[^;]*", "$1=*****"), (int)enTrace.Detail, (int)enModule.ScanDll);
                            clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Query[Catalog_Temp] = " + sSelQuery.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                        }

                        DataTable dtCatRec = new DataTable();
                        dtCatRec = null;
                        // The lookup runs through getDataforBatch_OLDB with the connection string;
                        // MyOleDbConn is never opened in this branch.
                        dtCatRec = getDataforBatch_OLDB(sSelQuery, "Catalog_Temp", sConnString);
                        // An existing row for this set makes the call return true even though
                        // nothing was inserted in this call.
                        if (dtCatRec != null && dtCatRec.Rows.Count > 0)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("GetCatalogRecordsforBatch () --> dtCatTemp.Rows.Count - " + dtCatRec.Rows.Count.ToString(), (int)enTrace.Detail, (int)enModule.ScanDll);
                            }

                            try
                            {
                                // Dispose failures are ignored, because the table was only needed
                                // for its row count.
                                dtCatRec.Dispose();
                            }
                            catch (Exception)
                            { }

                            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                            {
                                swPrepDB.Stop();
                                string sLog = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                                clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => swPrepDB : " + sLog, (int)enTrace.Detail, (int)enModule.ScanEngine);
                                clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => End.", (int)enTrace.Detail, (int)enModule.ScanEngine);
                                clsLog.WriteLog(" ", (int)enTrace.Detail, (int)enModule.ScanEngine);
                            }
                            return true;
                        }
                        else
                        {
                            try
                            {
                                // If the lookup returned null, Dispose throws and the empty catch
                                // absorbs it before the false result.
                                dtCatRec.Dispose();
                            }
                            catch (Exception)
                            { }

                            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                            {
                                swPrepDB.Stop();
                                string sLog = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                                clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => swPrepDB : " + sLog, (int)enTrace.Detail, (int)enModule.ScanEngine);
                                clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => End.", (int)enTrace.Detail, (int)enModule.ScanEngine);
                                clsLog.WriteLog(" ", (int)enTrace.Detail, (int)enModule.ScanEngine);
                            }
                            // False here means that neither the fetched batch nor Catalog_Temp has
                            // any entry for this set.
                            return false;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // This catch receives any exception not handled inside the loop, for example from
                // opening the connection, from a non-numeric row SetNameID, or from the existence
                // lookup. The same three phrases are saved for the session info before the error
                // is logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("Error in InsertCatalogforPerpBatch_MDB(). Err --- " + ex.Message.ToString(), (int)enTrace.Detail, (int)enModule.ScanEngine);

                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    // The timer is stopped and logged on this path too, so every timed call writes
                    // an end line whichever way it leaves.
                    swPrepDB.Stop();
                    string sLog = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => swPrepDB : " + sLog, (int)enTrace.Detail, (int)enModule.ScanEngine);
                    clsLog.WriteLog("InsertCatalogforPerpBatch_MDB() => End.", (int)enTrace.Detail, (int)enModule.ScanEngine);
                    clsLog.WriteLog(" ", (int)enTrace.Detail, (int)enModule.ScanEngine);
                }

                // False on any such error, even if some rows were inserted before it happened.
                return false;
            }
        }

        // Any existing entry for the same set, subfolder and file name, or the same set,
        // subfolder and store name, is removed just before the insert runs, so running the
        // batch again does not leave duplicates. If the removal fails, the error is only logged
        // and the insert still goes ahead.
        private void RemoveCatalogTempEntries(Int64 CatSetNameID, String CatSubFolder, String CatFilename, String CatStoreName, string sConnString)
        {
            // One try covers both removals, so if the file-name removal throws, the store-name
            // removal is skipped too.
            try
            {
                RemoveCatalogTempEntry(CatSetNameID, CatSubFolder, CatFilename,sConnString);
                RemoveCatalogTempEntryStoreName(CatSetNameID, CatSubFolder, CatStoreName,sConnString);
            }
            catch (Exception exRemove)
            {
                // exRemove.ToString() logs the exception type and stack trace, not only the
                // message. Nothing is rethrown, so the caller's insert still proceeds.
                clsLog.WriteLog("Calling InsertCatalogforPerpBatch_MDB() --> RemoveCatalogTempEntry -- Error : " + exRemove.ToString(), (int)enTrace.Detail, (int)enModule.ScanEngine);
            }
        }
        #endregion
    }
}
