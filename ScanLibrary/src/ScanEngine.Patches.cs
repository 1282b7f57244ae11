using System;
using Microsoft.VisualBasic;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Windows.Forms;
using DBModule;
using ScanLibrary;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Management;
using Newtonsoft.Json;
using System.Security.Permissions;
using Delimon.Win32.IO;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Updates the Patch row matched by SetNameID and FileName and returns true only when the
        /// update changes at least one row. When LastBaseName is null or empty, only PatchCount is
        /// written. Otherwise CatalogID and BasePatchName are also rewritten, and after a
        /// successful update the temp files for the previous patch and for LastBaseName are deleted
        /// from BITBACKUP_TEMPPATH.
        /// </summary>
        private bool UpdatePatch(long intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus, string sFilePathforBitBackup)
        {
            bool Success = false;

            // Trace output appears only for these three strNpLog values; any other value,
            // including null, skips it.
            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - Start", 3, 2);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                clsLog.WriteLog("Calling UpdatePatch() => Begin.", 0, 1);
                // Stopwatch.Start resumes without clearing, so the time logged at the end is the
                // running total of every interval swPrepDB has measured, not only this call.
                swPrepDB.Start();
            }

            string strExtension = string.Empty;
            string strExt = string.Empty;
            // Every "/" is stripped from the extension, so "/txt" becomes "txt". The stripped
            // value is what GetCatalogID and GetPatchName receive. A null sExtension throws here,
            // outside any try, so the exception reaches the caller.
            strExt = sExtension.Replace("/", "");
            long intCatalogID = 0;
            string sPatName = "";


            // GetCatalogID is not wrapped in a try here, so an exception from it escapes
            // UpdatePatch. InsertPatch catches the same call and continues with CatalogID 0.
            intCatalogID = GetCatalogID(intSetNameID, sFileName, strExt);
            // With PatchCount equal to 1, sPatName stays empty, so no earlier patch file is
            // deleted after the update. GetPatchName takes the SetID field, not the intSetNameID
            // argument.
            if (PatchCount != 1)
            {
                sPatName = GetPatchName(SetID, sFilePathforBitBackup, strExt, intCatalogID);
            }

            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - intCatalogID : " + intCatalogID.ToString(), 3, 2);
                clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - sPatName : " + sPatName.ToString(), 3, 2);
            }

            try
            {
                // The connection is opened only when it is not already Open. A failure is logged
                // and execution falls through to the command, which then fails and is caught
                // below.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception exc)
            {
                // Only messages containing one of these three lowercase phrases are recorded for
                // the session through sPrep_DBError. Every other exception is only written to the
                // log.
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch-Ex() - Initiate_MainDB_Connection " + exc.Message.ToString(), 0, 1);
            }

            try
            {
                string strUpdt;
                OleDbCommand cmd = new OleDbCommand();

                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - strExtension[1] :" + strExt.ToString(), 3, 2);
                }
                // The extension is cut to its first three characters. For example, "jpeg" becomes
                // "jpe", while "db" is kept as "db". The result goes into strExtension, and strExt
                // keeps the full value.
                if (strExt.Length > 3)
                {
                    strExtension = strExt.Substring(0, 3).ToString();
                }
                else
                {
                    strExtension = strExt.ToString();
                }
                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - strExt[2] :" + strExtension.ToString(), 3, 2);
                    clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - strExtension[2] :" + strExt.ToString(), 3, 2);
                }

                // An intDBType of 0 writes plain quoted literals, and any other value prefixes
                // them with N as Unicode literals. Each single quote is doubled so that a name
                // such as it's.txt becomes 'it''s.txt' inside the SQL string.
                if (intDBType == 0)
                {
                    // An empty LastBaseName means no new base exists, so CatalogID and
                    // BasePatchName keep their stored values and only the count changes.
                    if (string.IsNullOrEmpty(LastBaseName))
                    {
                        strUpdt = "Update [Patch] Set PatchCount = " + PatchCount.ToString() + " Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = '" + sFileName.Replace("'", "''") + "'";
                    }
                    else
                    {
                        strUpdt = "Update [Patch] Set CatalogID = " + intCatalogID.ToString() + ", BasePatchName = '" + BasePatchName.Replace("'", "''") + "', PatchCount = " + PatchCount.ToString() + " Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = '" + sFileName.Replace("'", "''") + "'";
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(LastBaseName))
                    {
                        strUpdt = "Update [Patch] Set PatchCount = " + PatchCount.ToString() + " Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = N'" + sFileName.Replace("'", "''") + "'";
                    }
                    else
                    {
                        strUpdt = "Update [Patch] Set CatalogID = " + intCatalogID.ToString() + ", BasePatchName = N'" + BasePatchName.Replace("'", "''") + "', PatchCount = " + PatchCount.ToString() + " Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = N'" + sFileName.Replace("'", "''") + "'";
                    }
                }

                // The command runs on the shared oleDB_Main connection with the class-wide
                // intCommandTimeOut in seconds.
                cmd.Connection = oleDB_Main;
                cmd.CommandText = strUpdt;
                cmd.CommandTimeout = intCommandTimeOut;
                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - Query = " + strUpdt, 3, 2);
                }
                try
                {
                    // ExecuteNonQuery returns the number of rows changed. A result of 0 means no
                    // row matched SetNameID and FileName, so Success stays false and no temp file
                    // is deleted.
                    int i = cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    if (i > 0)
                    {
                        Success = true;
                        // The deletions happen only after the row update succeeds, so a failed
                        // update leaves both files in the temp folder. Each file name is joined
                        // onto BITBACKUP_TEMPPATH through AppendBS.
                        if (!string.IsNullOrEmpty(sPatName))
                        {
                            DelFileAndFolder(AppendBS(BITBACKUP_TEMPPATH) + sPatName);
                        }
                        if (!string.IsNullOrEmpty(LastBaseName))
                        {
                            DelFileAndFolder(AppendBS(BITBACKUP_TEMPPATH) + LastBaseName);
                        }
                    }
                }
                catch (Exception exc)
                {
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug Prep Mod] - UpdatePatch() - ExecuteNonQuery Ex = " + exc.Message.ToString(), 0, 1);
                }
                finally
                {
                    // This runs whether or not the command succeeded. Because the connection is
                    // disposed, the next method here sees State not Open and calls
                    // Initiate_MainDB_Connection before using it.
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                }
            }
            catch (Exception exc)
            {
                // This catches failures raised while the SQL is built, such as a null sFileName or
                // a null BasePatchName making Replace throw. In that case Success stays false and
                // the connection is not closed by this method.
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] UpdatePatch() - Qry Ex = " + exc.ToString(), 0, 1);
            }

            // The stopwatch is stopped and logged only in the DB timing modes, matching the Start
            // at the top of the method.
            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                swPrepDB.Stop();
                string ts = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("UpdatePatch() => swPrepDB : " + ts, 0, 1);
                clsLog.WriteLog("UpdatePatch() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            return Success;
        }

        /// <summary>
        /// Inserts one Patch row holding SetNameID, CatalogID, FileName, BasePatchName, PatchCount
        /// and PatchStatus. It returns true when the insert reports at least one affected row.
        /// Unlike UpdatePatch, it writes PatchStatus and deletes no temp files.
        /// </summary>
        private bool InsertPatch(long intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus, string sFilePathforBitBackup)
        {
            bool Success = false;

            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - Start", 3, 2);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                clsLog.WriteLog("Calling InsertPatch() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            string strExtension = string.Empty;
            string strExt = string.Empty;
            // Every "/" is removed here, as in UpdatePatch. A null sExtension throws before any
            // try block and escapes the method.
            strExt = sExtension.Replace("/", "");
            long intCatalogID = 0;

            try
            {
                // If GetCatalogID throws, intCatalogID keeps its initial 0 and the insert still
                // goes ahead with CatalogID 0.
                intCatalogID = GetCatalogID(intSetNameID, sFileName, strExt);
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - Exc --> GetCatalogID() : " + exc.Message.ToString(), 0, 1);
            }

            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - intCatalogID : " + intCatalogID.ToString(), 3, 2);
            }

            try
            {
                // This is the same open-if-needed step as in UpdatePatch. It is required because
                // every method in this file disposes oleDB_Main when it finishes.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - InsertPatch-Ex() - Initiate_MainDB_Connection " + exc.Message.ToString(), 0, 1);
            }

            try
            {
                string strIns;
                OleDbCommand cmd = new OleDbCommand();

                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - strExtension[1] :" + strExt.ToString(), 0, 2);
                }
                // The same three-character cut is applied, but these traces use level 0 rather
                // than the level 3 used in UpdatePatch.
                if (strExt.Length > 3)
                {
                    strExtension = strExt.Substring(0, 3).ToString();
                }
                else
                {
                    strExtension = strExt.ToString();
                }
                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - strExt[2] :" + strExtension.ToString(), 0, 2);
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - strExtension[2] :" + strExt.ToString(), 0, 2);
                }

                // Numeric values are concatenated straight into the VALUES list. Both strings have
                // their quotes doubled, and a null FileName or BasePatchName makes Replace throw
                // into the outer catch, so nothing is inserted.
                if (intDBType == 0)
                {
                    strIns = "INSERT INTO [Patch] ([SetNameID], [CatalogID], [FileName], [BasePatchName], [PatchCount], [PatchStatus]) Values (" + intSetNameID + ", " + intCatalogID + ", '" + sFileName.Replace("'", "''") + "', '" + BasePatchName.Replace("'", "''") + "', " + PatchCount + ", " + PatchStatus + ")";
                }
                else
                {
                    strIns = "INSERT INTO [Patch] ([SetNameID], [CatalogID], [FileName], [BasePatchName], [PatchCount], [PatchStatus]) Values (" + intSetNameID + ", " + intCatalogID + ", N'" + sFileName.Replace("'", "''") + "', N'" + BasePatchName.Replace("'", "''") + "', " + PatchCount + ", " + PatchStatus + ")";
                }

                cmd.Connection = oleDB_Main;
                cmd.CommandText = strIns;
                cmd.CommandTimeout = intCommandTimeOut;
                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - Query = " + strIns, 0, 2);
                }
                try
                {
                    // A successful single-row insert returns 1, which sets Success. An exception
                    // such as a duplicate key is logged, and the method returns false.
                    int i = cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    if (i > 0)
                    {
                        Success = true;
                    }
                }
                catch (Exception exc)
                {
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug Prep Mod] - InsertPatch() - ExecuteNonQuery Ex = " + exc.Message.ToString(), 0, 1);
                }
                finally
                {
                    // The connection is closed and disposed on both success and failure, so the
                    // caller gets no open connection back.
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] InsertPatch() - Qry Ex = " + exc.ToString(), 0, 1);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                swPrepDB.Stop();
                string ts = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("InsertPatch() => swPrepDB : " + ts, 0, 1);
                clsLog.WriteLog("InsertPatch() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            return Success;
        }

        /// <summary>
        /// Loads every Patch row whose SetNameID equals the SetID field from the Jet database file
        /// named by DBPath_MDB and DBName_MDB. The method starts with an empty DataTable and
        /// returns it unchanged if loading throws, so callers cannot tell a failed read from an
        /// empty set.
        /// </summary>
        private DataTable GetPatchDetails()
        {
            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug-Prep] - GetPatchDetails() Begin ", 0, 2);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                clsLog.WriteLog("Calling GetPatchDetails() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            string strBatchConnStringMDB = "";
            string strSql = string.Empty;
            DataTable dtPatch = new DataTable();
            try
            {
                // The connection string uses the Jet 4.0 OLE DB provider on the file made by
                // joining DBPath_MDB and DBName_MDB. It is also stored in sActiveTempDBConnString,
                // so that shared field always reflects the most recent call of this method or
                // GetCatalogTempforInsert.
                strBatchConnStringMDB = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(DBPath_MDB) + DBName_MDB + "; Mode=16";
                sActiveTempDBConnString = strBatchConnStringMDB;
                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug-Prep] - GetPatchDetails - Invoke", 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - GetPatchDetails - sBatchConnStringMDB = " + strBatchConnStringMDB.ToString(), 0, 2);
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetPatchDetails() - Qry Ex = " + exc.ToString(), 0, 1);
            }

            try
            {
                // The filter comes from the SetID field rather than a parameter, so SetID must be
                // set before the call. The table is loaded under the name "Patch".
                strSql = "SELECT * FROM [Patch] WHERE SetNameID = " + SetID.ToString();
                dtPatch = getDataforBatch_OLDB(strSql, "Patch", strBatchConnStringMDB);
            }

            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetPatchDetails() - Qry Ex. = " + exc.ToString(), 0, 1);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                swPrepDB.Stop();
                string ts = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetPatchDetails() => swPrepDB : " + ts, 0, 1);
                clsLog.WriteLog("GetPatchDetails() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            return dtPatch;
        }

        /// <summary>
        /// Runs the caller's SQL text unchanged against the same Jet database file used by
        /// GetPatchDetails. The result is loaded into a table named "Catalog_Temp", and an empty
        /// DataTable is returned if the load throws.
        /// </summary>
        private DataTable GetCatalogTempforInsert(string strSql)
        {
            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug-Prep] - GetCatalogTempforInsert() Begin ", 0, 2);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                clsLog.WriteLog("Calling GetCatalogTempforInsert() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            string strBatchConnStringMDB = "";
            DataTable dtbl = new DataTable();
            try
            {
                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogTempforInsert: Initiate_TempDB_Connection-Begin", 0, 2);
                }


                // This string is identical to the one in GetPatchDetails and overwrites
                // sActiveTempDBConnString in the same way.
                strBatchConnStringMDB = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(DBPath_MDB) + DBName_MDB + "; Mode=16";
                sActiveTempDBConnString = strBatchConnStringMDB;

                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogTempforInsert - sBatchConnStringMDB = " + strBatchConnStringMDB.ToString(), 0, 2);
                }
            }

            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetCatalogTempforInsert() - Qry Ex = " + exc.ToString(), 0, 1);
            }

            try
            {
                // The whole query, including any filter, comes from the caller. The method only
                // supplies the connection and the table name.
                dtbl = getDataforBatch_OLDB(strSql, "Catalog_Temp", strBatchConnStringMDB);
            }

            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetCatalogTempforInsert() - Qry Ex. = " + exc.ToString(), 0, 1);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                swPrepDB.Stop();
                string ts = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetCatalogTempforInsert() => swPrepDB : " + ts, 0, 1);
                clsLog.WriteLog("GetCatalogTempforInsert() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            return dtbl;
        }

        /// <summary>
        /// Reads SourceFolder and SourceFile from the LongPaths256 row whose LPathID matches, then
        /// returns them joined through AppendBS. When no row matches or the read fails, both parts
        /// stay empty and the result is AppendBS applied to an empty string.
        /// </summary>
        private string GetFileName_256(long iLongPathID)
        {
            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug-Prep] - GetFileName_256() Begin ", 0, 2);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                clsLog.WriteLog("Calling GetFileName_256() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            string strSourceFolder = "";
            string strSourceFile = "";

            // The reader is declared without a value and assigned in both branches of the
            // ExecuteReader try, so it is either a live reader or null.
            OleDbDataReader reader;

            string strSql = string.Empty;
            OleDbCommand cmd = new OleDbCommand();
            try
            {

                if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                {
                    // The connection state is logged before the open check, which shows whether an
                    // earlier call left the connection closed.
                    clsLog.WriteLog("[Debug Prep Mod] - GetFileName_256() - oleDB_Main.State : " + oleDB_Main.State.ToString(), 3, 2);
                }
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - GetFileName_256() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - GetFileName_256-Error() - Initiate_MainDB_Connection " + exc.Message.ToString(), 0, 1);
            }

            try
            {
                strSql = "SELECT SourceFolder, SourceFile FROM [LongPaths256] WHERE LPathID = " + iLongPathID.ToString();
                cmd.Connection = oleDB_Main;
                cmd.CommandText = strSql;
                cmd.CommandTimeout = intCommandTimeOut;
                try
                {
                    // If ExecuteReader throws, reader is set to null in the catch, so the HasRows
                    // check below skips reading.
                    reader = cmd.ExecuteReader();
                }
                catch (Exception exc)
                {
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    reader = null;
                    clsLog.WriteLog("[Debug-Prep] - GetFileName_256() - Select Qry Errror = " + exc.ToString(), 0, 1);
                    clsLog.WriteLog("[Debug-Prep] - GetFileName_256() - strSql = " + strSql, 0, 2);
                }


                if ((reader != null) && (reader.HasRows))
                {
                    // Each row read overwrites both values, so if several rows share an LPathID,
                    // the last row returned wins.
                    while (reader.Read())
                    {
                        // GetString throws on a DBNull column rather than returning null. That
                        // exception goes to the outer catch, and the method returns whatever
                        // values it had gathered before.
                        strSourceFolder = System.Convert.ToString(reader.GetString(reader.GetOrdinal("SourceFolder")) ?? "");
                        strSourceFile = System.Convert.ToString(reader.GetString(reader.GetOrdinal("SourceFile")) ?? "");
                    }
                }
                try
                {
                    // When reader is null, Close throws a NullReferenceException that this catch
                    // absorbs. Its message matches none of the three phrases, so nothing is
                    // recorded, and cmd.Dispose is skipped.
                    reader.Close();
                    reader.Dispose();
                    cmd.Dispose();
                }
                catch (Exception exc)
                {
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetFileName_256 - Qry Error = " + exc.ToString(), 0, 1);
            }
            finally
            {
                // This finally closes and disposes the shared connection on every path, including
                // when the lookup failed.
                oleDB_Main.Close();
                oleDB_Main.Dispose();
            }


            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                swPrepDB.Stop();
                string ts = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetFileName_256() => swPrepDB : " + ts, 0, 1);
                clsLog.WriteLog("GetFileName_256() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            // For example, a folder of C:\Data and a file of a.txt give C:\Data\a.txt, provided
            // AppendBS supplies the separator between them.
            return AppendBS(strSourceFolder) + strSourceFile;
        }

        /// <summary>
        /// Deletes the LongPaths256 row with the given LPathID and returns nothing. Callers get no
        /// signal when the delete fails or matches no row, because failures are only logged.
        /// </summary>
        private void DeleteLongPath256(long intLPathID)
        {
            if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
            {
                clsLog.WriteLog("[Debug Prep Mod] - DeleteLongPath256() - Start", 3, 2);
            }

            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                clsLog.WriteLog("Calling DeleteLongPath256() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            try
            {
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if ((strNpLog == "Prep") || (strNpLog == "PrepP") || (strNpLog == "True"))
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - DeleteLongPath256() - Invoke-Initiate_MainDB_Connection", 3, 2);
                    }
                    // The connection is reopened here when an earlier method in this file has
                    // already closed and disposed it.
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - DeleteLongPath256-Ex() - Initiate_MainDB_Connection " + exc.Message.ToString(), 0, 1);
            }

            try
            {
                string strDel;
                OleDbCommand cmd = new OleDbCommand();

                // The id is a long, so its text form can be concatenated directly into the SQL
                // with no quoting.
                strDel = "Delete from [LongPaths256] Where [LPathID] = " + intLPathID.ToString();

                cmd.Connection = oleDB_Main;
                cmd.CommandText = strDel;
                cmd.CommandTimeout = intCommandTimeOut;
                // Unlike the other traces in this file, this query log is written for every
                // strNpLog value, not only the debug modes.
                clsLog.WriteLog("[Debug Prep Mod] - DeleteLongPath256() - Query = " + strDel, 0, 2);
                try
                {

                    // The affected-row count is discarded, so deleting an LPathID that does not
                    // exist is indistinguishable from a successful delete.
                    cmd.ExecuteNonQuery();

                }
                catch (Exception exc)
                {
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("Excp(DeleteLongPath256()) ExecuteNonQuery Ex: " + exc.Message.ToString(), 0, 1);
                }
                finally
                {
                    // The command is disposed together with the shared connection on every path,
                    // leaving the connection closed for the next method to reopen.
                    cmd.Dispose();
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                }

            }
            catch (Exception exc)
            {
                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = exc.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] DeleteLongPath256() - Qry Ex = " + exc.ToString(), 0, 1);
            }

            // The timing is logged only in the DB modes. It uses the same swPrepDB stopwatch as
            // the other methods here, so the reported total includes their earlier intervals.
            if ((strNpLog == "DB") || (strNpLog == "DB-PrepComp") || (strNpLog == "DB-Prep"))
            {
                swPrepDB.Stop();
                string ts = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("DeleteLongPath256() => swPrepDB : " + ts, 0, 1);
                clsLog.WriteLog("DeleteLongPath256() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

    }
}
