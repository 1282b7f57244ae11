/*
 * Runs the restore form's catalogue maintenance and starts restores. Clicking search empties the
 * tree and grid and calls UpdateDefaultValues, which recomputes the Catalog [FileIndex] column
 * when a reindex is requested: SQL Server uses set-based UPDATEs and Access uses batched row
 * loops. Search then resets restore marks through Reset_Marked_Files, on a worker thread or
 * inline. The two batch methods share the field lngFileIndexCatID with their caller as a resume
 * cursor: each batch starts after it, and 0 ends the loop. Clicking restore runs a chain of
 * prompts that may redirect Filters.Restore_Location and set plugin flags, then hides the form and
 * opens RestoreProgress.
 */
#region Using Directives
using System;
using System.Windows.Forms; 
using System.Threading;
using System.Data;
using System.Data.OleDb;  
using System.IO;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Devices;

using Microsoft.Win32;

using System.Xml.XPath;
using Delimon.Win32.IO; 

using System.Diagnostics;

using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
#endregion
namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// Handles one batch of up to 200000 catalogue rows that have a long-path entry (LPathID
        /// &gt; 0), starting after lngFileIndexCatID. The caller repeats it until lngFileIndexCatID
        /// comes back as 0, so this method leaves 0 when a batch is empty or cannot be read.
        /// </summary>
        private void Update_FileIndex_MDB_LongPath256()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                DataSet MyDataset = new DataSet();

                sw.Start();
            
                // Rows are read in [ID] order starting after the cursor, so the last row's ID is
                // where the next batch starts; with the cursor at 0 the first batch takes every ID
                // above 0. The cursor value is concatenated straight into the SQL text.
                string SelectString = "SELECT Top 200000 [FullCatalog].[ID], [FullCatalog].[FileIndex], [FullCatalog].[SourceFolder] FROM [FullCatalog] WHERE ([FullCatalog].[ID] > " + lngFileIndexCatID + ") AND ([FullCatalog].[LPathID] > 0) ORDER BY [FullCatalog].[ID]";
                Manager.WriteLog("Calling(Update_FileIndex_MDB_LongPath256) - " + SelectString);
                
                OleDbConnection MyConn = new OleDbConnection();
                MyConn.ConnectionString = DBConn.Conn_String;
                MyConn.Open();

                OleDbCommand MyCommand = new OleDbCommand(SelectString, MyConn);
                // A CommandTimeout of 0 removes the time limit, so a Fill over a large catalogue
                // is not cut off.
                MyCommand.CommandTimeout = 0;
                OleDbDataAdapter MyDAdapter = new OleDbDataAdapter(MyCommand);

                Manager.WriteLog("Phase - 1 => " + lngFileIndexCatID);

                try
                {
                    // Pumps pending window messages before the blocking Fill so the form keeps
                    // repainting; the row loop below does the same once per row.
                    Application.DoEvents();
                    MyDAdapter.Fill(MyDataset, "Catlog");
                }
                catch (Exception exp)
                {
                    // The zeroed cursor stops the caller's do-while. Left unchanged, the caller
                    // would issue the same SELECT again.
                    Manager.WriteLog("Excp(Update_FileIndex_MDB_LongPath256) OleDbDataAdapter Fill() - " + exp.Message.ToString(), 0);
                    lngFileIndexCatID = 0;
                }

                Manager.WriteLog("Phase - 2");

                string lpath = "";
                if (MyDataset != null && MyDataset.Tables.Count > 0)
                {
                    if (MyDataset.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < MyDataset.Tables[0].Rows.Count; i++)
                        {
                            Application.DoEvents();

                            try
                            {
                                // The resume point is taken from the last row of the batch,
                                // whatever its path, so the caller's loop moves past it.
                                if (i == MyDataset.Tables[0].Rows.Count - 1)
                                    lngFileIndexCatID = Convert.ToInt32(MyDataset.Tables[0].Rows[i]["ID"]);

                                // Convert.ToString turns a DBNull SourceFolder into an empty
                                // string, so rows without a path fail the IsNullOrEmpty check and
                                // stay untouched.
                                lpath = Convert.ToString(MyDataset.Tables[0].Rows[i]["SourceFolder"]);

                                if (!string.IsNullOrEmpty(lpath))
                                {
                                    if (lpath.Contains("\\"))
                                    {
                                        Int64 id = 0;
                                        int fileindex = 0;

                                        // The new FileIndex is the full length of the long source
                                        // folder; for example, C:\data\reports gives 15. The SQL
                                        // Server branch of UpdateDefaultValues sets the same value
                                        // from LEN(SourceFolder) in [LongPaths256].
                                        fileindex = Convert.ToString(MyDataset.Tables[0].Rows[i]["SourceFolder"]).Length;
                                        id = Convert.ToInt64(MyDataset.Tables[0].Rows[i]["ID"]);

                                        // The read comes from [FullCatalog] but the write targets
                                        // [Catalog] by the same [ID]. Each qualifying row gets its
                                        // own UPDATE through set_Data, so a full batch can mean up
                                        // to 200000 statements.
                                        string strQuery = "UPDATE [Catalog] SET [FileIndex] = " + fileindex + " WHERE [ID] = " + id;

                                        // The affected-row count is not checked; a row that
                                        // matches nothing is simply passed over.
                                        if (set_Data(strQuery) > 0)
                                        { }
                                    }
                                }
                            }
                            catch (Exception exp)
                            {
                                // A failing row is logged and skipped so the rest of the batch is
                                // still processed.
                                Manager.WriteLog("Excp(Update_FileIndex_MDB_LongPath256) FOR LOOP() - " + exp.Message.ToString(), 0);
                            }
                        }
                        Manager.WriteLog("Phase - 3 => FileIndexCatID: " + lngFileIndexCatID);
                    }
                    else
                        lngFileIndexCatID = 0;
                }

                sw.Stop();

                // Elapsed time is logged in seconds with one decimal; for example, 12345 ms logs
                // as 12.3 seconds.
                Manager.WriteLog("Phase - 4 => " + string.Format("{0:0.0} seconds", sw.ElapsedMilliseconds / 1000.0));

                MyConn.Close();
                MyConn.Dispose();
                MyDataset = null;
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Update_FileIndex_MDB_LongPath256) - " + exp.Message.ToString(), 0);
                // Any other failure, such as the connection not opening, also zeroes the cursor so
                // the caller's loop stops.
                lngFileIndexCatID = 0;
            }
        }

        /// <summary>
        /// Handles one batch of up to 200000 [Catalog] rows after lngFileIndexCatID. It sets
        /// [FileIndex] to the zero-based position of the last backslash in [Filename] and writes
        /// the changed rows back through a command builder. Like the long-path batch, it leaves the
        /// cursor at the batch's last ID, or at 0 when the batch is empty or unreadable, and the
        /// caller loops until it sees 0.
        /// </summary>
        private void Update_FileIndex_MDB()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                DataSet MyDataset = new DataSet();

                sw.Start();

                // There is no LPathID filter here, so long-path rows are recomputed too. The
                // long-path pass that UpdateDefaultValues runs afterwards then overwrites those
                // whose SourceFolder contains a backslash.
                string SelectString = "SELECT Top 200000 [ID], [Filename], [FileIndex] FROM [Catalog] WHERE [ID] > " + lngFileIndexCatID + " ORDER BY [ID]";
                Manager.WriteLog("Calling(Update_FileIndex_MDB) - " + SelectString);

                OleDbConnection MyConn = new OleDbConnection();
                MyConn.ConnectionString = DBConn.Conn_String;
                MyConn.Open();

                OleDbCommand MyCommand = new OleDbCommand(SelectString, MyConn);
                MyCommand.CommandTimeout = 0;
                OleDbDataAdapter MyDAdapter = new OleDbDataAdapter(MyCommand);

                Manager.WriteLog("Phase - 1 => " + lngFileIndexCatID);

                try
                {
                    Application.DoEvents();
                    // The table name given to Fill is the one passed to Update below, which ties
                    // the write-back to this table.
                    MyDAdapter.Fill(MyDataset, "Catalog");
                }
                catch (Exception exp)
                {
                    Manager.WriteLog("Excp(Update_FileIndex_MDB) OleDbDataAdapter Fill() - " + exp.Message.ToString(), 0);
                    // Zeroing the cursor ends the caller's loop after a failed read.
                    lngFileIndexCatID = 0;
                }

                Manager.WriteLog("Phase - 2");

                string lpath = "";
                int fileindex = 0;

                if (MyDataset != null && MyDataset.Tables.Count > 0)
                {
                    if (MyDataset.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < MyDataset.Tables[0].Rows.Count; i++)
                        {
                            Application.DoEvents();

                            try
                            {
                                // The lookup uses FileName while the query selects [Filename];
                                // DataTable column lookup falls back to a case-insensitive match,
                                // so both name the same column.
                                lpath = Convert.ToString(MyDataset.Tables[0].Rows[i]["FileName"]);

                                if (!string.IsNullOrEmpty(lpath))
                                {
                                    if (lpath.Contains("\\"))
                                    {
                                        // This cursor update only happens for rows whose name has
                                        // a backslash; the same assignment repeated below also
                                        // covers a last row with an empty or backslash-free name.
                                        if (i == MyDataset.Tables[0].Rows.Count - 1)
                                            lngFileIndexCatID = Convert.ToInt32(MyDataset.Tables[0].Rows[i]["ID"]);

                                        // Worked example: C:\dir\file.txt gives LastIndexOf 6, the
                                        // zero-based index of the backslash before the file name.
                                        // That is the same value the SQL Server reindex formula
                                        // yields (15 - 9).
                                        fileindex = lpath.LastIndexOf(@"\");
                                        fileindex = int.Parse(fileindex.ToString());
                                        // A value of 0 means the only backslash is the first
                                        // character, as in \file.txt, and such rows keep their old
                                        // FileIndex. Assigning the value marks the row Modified so
                                        // Update sends it; the column converts the string to its
                                        // own type.
                                        if (fileindex > 0)
                                            MyDataset.Tables[0].Rows[i]["FileIndex"] = fileindex.ToString();
                                    }
                                }

                                // This separate try swallows a failure here instead of logging it.
                                // It moves the cursor from the last row even when that row's name
                                // has no backslash.
                                try
                                {
                                    if (i == MyDataset.Tables[0].Rows.Count - 1)
                                        lngFileIndexCatID = Convert.ToInt32(MyDataset.Tables[0].Rows[i]["ID"]);
                                }
                                catch
                                {

                                }
                            }
                            catch (Exception exp)
                            {
                                // The failing row is logged and left unmodified, so Update does
                                // not send it.
                                Manager.WriteLog("Excp(Update_FileIndex_MDB) FOR LOOP() - " + exp.Message.ToString(), 0);
                            }
                        }
                        Manager.WriteLog("Phase - 3 => FileIndexCatID: " + lngFileIndexCatID);

                        // The command builder derives the UPDATE from the SELECT's schema. Update
                        // sends only rows changed in the loop above, and unchanged rows produce no
                        // statement. The quote prefix and suffix wrap column and table names in
                        // brackets.
                        OleDbCommandBuilder MyCommandBuilder = new OleDbCommandBuilder(MyDAdapter);
                        MyCommandBuilder.QuotePrefix = " [";
                        MyCommandBuilder.QuoteSuffix = "] ";
                        MyDAdapter.UpdateCommand = MyCommandBuilder.GetUpdateCommand();

                        // All modified rows of the batch are written in this one call, after the
                        // cursor has already moved. An exception here reaches the outer handler,
                        // which zeroes the cursor and so ends the caller's loop.
                        MyDAdapter.Update(MyDataset, "Catalog");
                    }
                    else
                        lngFileIndexCatID = 0;
                }

                sw.Stop();

                Manager.WriteLog("Phase - 4 => " + string.Format("{0:0.0} seconds", sw.ElapsedMilliseconds / 1000.0));

                MyConn.Close();
                MyConn.Dispose();
                MyDataset = null;
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Update_FileIndex_MDB) - " + exp.Message.ToString(), 0);
                lngFileIndexCatID = 0;
            }
        }

        /// <summary>
        /// Recomputes [FileIndex] across [Catalog] when Filters.REINDEX is set and the user
        /// confirms. Afterwards it always clears the ReIndex setting in the INI file and the flag
        /// itself. SQL Server databases get set-based UPDATE statements, while Access databases run
        /// the two batch loops above. Runs on the calling thread and can show a message box.
        /// </summary>
        private void UpdateDefaultValues()
        {
            DataTable MyDataTable = new DataTable();
            string strSQL = "";
            int recs;
            bool reindex = false;
            bool reindex_lp = false;

            try
            {
                try
                {
                    // A requested reindex covers both normal and long-path rows.
                    if (Filters.REINDEX)
                    {
                        reindex = true;
                        reindex_lp = true;
                    }

                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        // Without a requested reindex, two TOP 1 probes look for rows with a
                        // missing or non-positive FileIndex: one for rows without a long path, one
                        // for rows with one. Each hit is logged, with a count of at most 1, and
                        // raises its flag. The update block below is entered only when
                        // Filters.REINDEX is set.
                        if (!Filters.REINDEX)
                        {
                            strSQL = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND (([LPathID] = 0) OR ([LPathID] IS NULL))";
                            MyDataTable = get_Data(strSQL);
                            if (MyDataTable != null)
                            {
                                if (MyDataTable.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(N) found - " + MyDataTable.Rows.Count, 1);
                                    reindex = true;
                                }
                            }

                            strSQL = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND ([LPathID] > 0)";
                            MyDataTable = get_Data(strSQL);
                            if (MyDataTable != null)
                            {
                                if (MyDataTable.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(LP) found - " + MyDataTable.Rows.Count, 1);
                                    reindex_lp = true;
                                }
                            }
                        }

                        // Data changes only on an explicit REINDEX request with at least one flag
                        // raised, and only after the user answers Yes.
                        if (!Filters.REINDEX)
                        { }
                        else if (reindex || reindex_lp)
                        {
                            if (MessageBox.Show("Reindex and Sort Folder List?", "Index", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                            {
                                // Controls are disabled while the UPDATEs run and re-enabled when
                                // they finish.
                                EnableControls(false);

                                AddStatus("Updating Indexes...");
                                // NULL BBCatID and LPathID become 0 first, so the later filters
                                // compare against 0 instead of NULL.
                                strSQL = "UPDATE [CATALOG] SET [BBCatID] = 0 WHERE [BBCatID] IS NULL";    
                                recs = set_Data(strSQL);
                                strSQL = "UPDATE [CATALOG] SET [LPathID] = 0 WHERE [LPathID] IS NULL";
                                recs = set_Data(strSQL);

                                if (reindex)
                                {
                                    // FileIndex becomes the zero-based position of the last
                                    // backslash. For C:\dir\file.txt, LEN is 15 and the reversed
                                    // name has its first backslash at position 9, giving 6. A name
                                    // without a backslash makes CHARINDEX return 0, so FileIndex
                                    // equals the full length. This statement has no WHERE and
                                    // touches every row, so the two overrides after it must run
                                    // later.
                                    strSQL = "UPDATE [Catalog] SET [FileIndex] = (LEN([Filename]) - (CHARINDEX('\\', REVERSE([Filename]))))";
                                    recs = set_Data(strSQL);

                                    // Full Image Backup rows with BBCatID 0 or NULL get a fixed
                                    // FileIndex of 2, replacing what the general formula just
                                    // wrote.
                                    strSQL = "UPDATE [Catalog] SET [FileIndex] = 2 WHERE ([Plugin] LIKE 'Full Image Backup') AND (([BBCatID] = 0) OR ([BBCatID] IS NULL))";
                                    recs = set_Data(strSQL);
                                }

                                // Long-path rows take the length of their folder from
                                // [LongPaths256], replacing the values set above. This step runs
                                // whether or not the normal reindex ran. A row whose LPathID has
                                // no match gets NULL from the subquery.
                                strSQL = "UPDATE [Catalog] SET [FileIndex] = (SELECT LEN(SourceFolder) FROM [LongPaths256] LP WHERE LP.LPathID = [Catalog].LPathID) WHERE [Catalog].LPathID > 0";
                                recs = set_Data(strSQL);

                                AddStatus("");
                                EnableControls(true);
                            }
                        }
                    }
                    else if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    {
                        // These are the same two probes as in the SQL Server branch.
                        if (!Filters.REINDEX)
                        {
                            strSQL = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND (([LPathID] = 0) OR ([LPathID] IS NULL))";
                            MyDataTable = get_Data(strSQL);
                            if (MyDataTable != null)
                            {
                                if (MyDataTable.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(N) found - " + MyDataTable.Rows.Count, 1);
                                    reindex = true;
                                }
                            }

                            strSQL = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND ([LPathID] > 0)";
                            MyDataTable = get_Data(strSQL);
                            if (MyDataTable != null)
                            {
                                if (MyDataTable.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(LP) found - " + MyDataTable.Rows.Count, 1);
                                    reindex_lp = true;
                                }
                            }
                        }

                        if (!Filters.REINDEX)
                        { }
                        else if (reindex || reindex_lp)
                        {
                            if (MessageBox.Show("Reindex and Sort Folder List", "Index", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                            {
                                EnableControls(false);

                                AddStatus("Updating Indexes...");
                                strSQL = "UPDATE [CATALOG] SET [BBCatID] = 0 WHERE [BBCatID] IS NULL";
                                recs = set_Data(strSQL);
                                strSQL = "UPDATE [CATALOG] SET [LPathID] = 0 WHERE [LPathID] IS NULL";
                                recs = set_Data(strSQL);

                                if (reindex)
                                {
                                    // The normal pass starts from the lowest ID.
                                    lngFileIndexCatID = 0;
                                    // Each call moves lngFileIndexCatID past its batch and leaves
                                    // 0 when nothing is left or the batch cannot be read, which
                                    // ends the loop.
                                    do
                                    {
                                        Update_FileIndex_MDB();
                                    }
                                    while (lngFileIndexCatID != 0);

                                    // Runs after all batches so the batch loop cannot overwrite
                                    // the fixed value 2 for Full Image Backup rows.
                                    strSQL = "UPDATE [Catalog] SET [FileIndex] = 2 WHERE ([Plugin] LIKE 'Full Image Backup') AND (([BBCatID] = 0) OR ([BBCatID] IS NULL))";
                                    recs = set_Data(strSQL);
                                }

                                // The long-path pass restarts from the beginning and runs last, so
                                // its folder lengths replace any position the normal pass wrote
                                // for those rows.
                                lngFileIndexCatID = 0;
                                do
                                {
                                    Update_FileIndex_MDB_LongPath256();
                                }
                                while (lngFileIndexCatID != 0);

                                AddStatus("");
                                EnableControls(true);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Errors are only logged; the finally block below still clears the ReIndex
                    // setting.
                    Manager.WriteLog("Excp(UpdateDefaultValues) - " + exp.Message.ToString(), 0);
                }
            }
            finally
            {
                try
                {
                    // Server and disk restore types keep their settings in Filters.INI_ConfigDB
                    // under its configured section; other types use BackupSetUp.ini in the
                    // application folder under [Restore]. Writing False means a reindex request is
                    // handled once, whether the user confirmed it or not.
                    string path = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");

                    if (Filters.RTYPE_SERVER || Filters.RTYPE_DISK)
                    {
                        if (Delimon.Win32.IO.File.Exists(Filters.INI_ConfigDB))
                        {
                            IniFile ini = new IniFile(Filters.INI_ConfigDB);
                            ini.IniWriteValue(Filters.INI_ConfigDB_Section, "ReIndex", "False");
                        }
                        else
                            Manager.WriteLog("File not exist - " + Filters.INI_ConfigDB);
                    }
                    else if (Delimon.Win32.IO.File.Exists(path))
                    {
                        IniFile ini = new IniFile(path);
                        ini.IniWriteValue("Restore", "ReIndex", "False");
                    }
                }
                catch (Exception exp)
                {
                    Manager.WriteLog("Excp(ReIndex) - " + exp.Message.ToString(), 0);
                }
                finally
                {
                    // This inner finally lowers the flag even when the INI write fails.
                    Filters.REINDEX = false;
                }
            }
        }

        /// <summary>
        /// Clears restore selections and statuses in the catalogue, then applies the optional
        /// FileIndex and NULL-value repairs chosen in Filters. btnSearch_Click runs it on a worker
        /// thread unless Manager.RUN_Via_SourceCode is set. An exception in any step is logged and
        /// skips the steps after it; the [Split_Data] update is the exception, since its errors are
        /// ignored.
        /// </summary>
        private void Reset_Marked_Files()
        {
            int recs = 0;

            try
            {
                Manager.WriteLog("Calling Reset_Marked_Files()...");

                // Marks of 1 and -1 both count as selected; both are reset along with their
                // status.
                string strRestore = "UPDATE [CATALOG] SET [RESTORE] = 0, [RStatus] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
                recs = set_Data(strRestore);

                strRestore = "UPDATE [SETNAMES] SET [RStatus] = 0";
                recs = set_Data(strRestore);

                try
                {
                    // This inner try lets this step fail without stopping the steps after it.
                    strRestore = "UPDATE [Split_Data] SET [RStatus] = 0";
                    recs = set_Data(strRestore);
                }
                catch
                { }

                if (Filters.REVERSE_SPLIT)
                {
                    strRestore = "UPDATE [CATALOG] SET [BBCatID] = 0 WHERE [BBCatID] IS NULL";                    
                    recs = set_Data(strRestore);
                }

                if (Filters.UPDATE_FILEINDEX)
                {
                    AddStatus("Updating FileIndexes..");
                    strRestore = "UPDATE [CATALOG] SET [FILEINDEX] = 2 WHERE [PLUGIN] LIKE 'Full Image Backup'";
                    recs = set_Data(strRestore);

                    // This formula adds 1 to the reindex formula, giving the one-based position of
                    // the last backslash. C:\dir\file.txt yields 15 - 9 + 1 = 7, where
                    // UpdateDefaultValues stores 6. The statement has no WHERE, so every row is
                    // recomputed, including the Full Image Backup rows set just above; recs holds
                    // only this statement's count.
                    strRestore = "UPDATE [CATALOG] SET FILEINDEX = (LEN([Filename]) - (CHARINDEX('" + @"\" + @"', REVERSE([Filename]))) + 1) ";
                    recs = set_Data(strRestore);
                    Manager.WriteLog("Records Affected - " + recs);
                }

                if (Filters.UPDATE_NULL_VALUES)
                {
                    AddStatus("Reset DBNull values..");
                    // NULL LPathID values become 0, and RStatus is zeroed both when NULL and when
                    // positive.
                    strRestore = "UPDATE [CATALOG] SET [LPathID] = 0 WHERE [LPathID] IS NULL";
                    recs = set_Data(strRestore);
                    Manager.WriteLog("Records Affected - " + recs);

                    strRestore = "UPDATE [CATALOG] SET [RStatus] = 0 WHERE (([RStatus] IS NULL) OR ([RStatus] > 0))";
                    recs = set_Data(strRestore);
                    Manager.WriteLog("Records Affected - " + recs);

                    // UpdateNulls is then switched off so the repair runs once. For server and
                    // disk types it is written to the [Login] section of Filters.INI_ConfigDB, not
                    // to the INI_ConfigDB_Section used for ReIndex.
                    string path = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");

                    if (Filters.RTYPE_SERVER || Filters.RTYPE_DISK)
                    {
                        if (Delimon.Win32.IO.File.Exists(Filters.INI_ConfigDB))
                        {
                            IniFile ini = new IniFile(Filters.INI_ConfigDB);
                            ini.IniWriteValue("Login", "UpdateNulls", "False");
                        }

                    }
                    else if (Delimon.Win32.IO.File.Exists(path))
                    {
                        IniFile ini = new IniFile(path);
                        ini.IniWriteValue("Restore", "UpdateNulls", "False");
                    }
                }

                // The load phase is marked finished only when Manager.Status reads LOAD;
                // btnSearch_Click sets Status to BIND-TREE before starting this method.
                if (Manager.Status == "LOAD")
                    Manager.SubStatus = "LOAD-End";
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Starts a restore of the selected files after a series of prompts; nothing happens when
        /// Counters.Files_Selected is 0. For the remote restore types (RTYPE_DISK, RTYPE_SERVER,
        /// RTYPE_WEB, RTYPE_SERVER_RALL), most questions are skipped or answered automatically.
        /// Cancelling a prompt or a required folder choice returns without starting anything.
        /// Otherwise the form hides and RestoreProgress is shown.
        /// </summary>
        private void btnRestore_Click(object sender, EventArgs e)
        {
            try
            {
                if (Counters.Files_Selected > 0)
                {
                    // Filter variables are refreshed before any of them are read below.
                    set_Filter_Variables();
                    check_PlugIns_Exist();

                    DialogResult dlgResult;

                    string strMsg;
                    string strCaption = "";
                    bool processContinue = true;

                    #region Restore Destination
                    // Asked only when flat-file items are selected and the restore still targets
                    // the original location.
                    if (Prompts.FLAT_FILES && Filters.Original_Location)
                    {
                        // With bLoadCustom, the text comes from the language file through
                        // getcultureText, whose last argument matches the English text used
                        // otherwise. Every prompt below follows the same pattern.
                        if (bLoadCustom == true)
                        {
                            strMsg = getcultureText(langfile, "GarleVik", "Msg11", "Warning, your program is set to restore files to their original location.") + "\n";
                            strMsg += getcultureText(langfile, "GarleVik", "Msg12", "Do you wish to redirect the restore to another location?");
                            strCaption = getcultureText(langfile, "GarleVik", "Msg13", "Redirect Restore");
                        }
                        else
                        {
                            strMsg = "Warning, your program is set to restore files to their original location.\nDo you wish to redirect the restore to another location?";
                            strCaption = "Redirect Restore";
                        }

                        // Remote restore types get an OK-only notice, so dlgResult is OK and the
                        // folder picker in that branch becomes mandatory.
                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                        {
                            strMsg = "Choose the restore location..";
                            strCaption = "Redirect Restore";
                            dlgResult = MessageBox.Show(strMsg, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Question);
                        }
                        else
                            dlgResult = MessageBox.Show(strMsg, strCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                        // On Yes, a chosen folder replaces the original location; cancelling the
                        // picker keeps the original location and carries on.
                        if (DialogResult.Yes == dlgResult)
                        {
                            if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                            {
                                Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                                Filters.Original_Location = false;
                            }
                        }
                        else if (DialogResult.OK == dlgResult)
                        {
                            // For remote types only, cancelling the folder picker aborts the
                            // restore.
                            if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                            {
                                if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                                {
                                    Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                                    Filters.Original_Location = false;
                                }
                                else
                                {
                                    processContinue = false;
                                    return;
                                }
                            }
                        }
                        else if (DialogResult.No == dlgResult)
                        {
                            if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                            {
                                processContinue = false;
                                return;
                            }

                            // No keeps the original location; the choice is only logged.
                            Manager.WriteLog("Restoring files to original location", 0);
                        }
                        else if (DialogResult.Cancel == dlgResult)
                        {
                            Manager.WriteLog("Cancel called..");
                            processContinue = false;
                            return;
                        }
                    }
                    #endregion

                    #region Plugins
                    // Database plugin selections are always restored to their original location.
                    // Local restore types must confirm this with OK, and Cancel aborts.
                    if (Prompts.SQLServer || Prompts.PostgreSQL || Prompts.MySQL)
                    {
                        string strMsg1 = string.Empty;
                        string strCaption1 = string.Empty;

                        if (bLoadCustom)
                        {
                            strMsg1 = getcultureText(langfile, "GarleVik", "Msg14", "Plugin Files(System State, Active Directory, SQL Server, Exchange Server(Database), SharePoint)");
                            strMsg1 += getcultureText(langfile, "GarleVik", "Msg15", "will always be restored to the original location. Would you like to continue?");
                            strCaption1 = getcultureText(langfile, "GarleVik", "Msg16", "Plugin Restore");
                        }
                        else
                        {
                            strMsg1 = "Plugin Files(System State, Active Directory, SQL Server, Exchange Server(Database), SharePoint)";
                            strMsg1 += "will always be restored to the original location. Would you like to continue?";
                            strCaption1 = "Plugin Restore";
                        }

                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                        { }
                        else
                        {
                            dlgResult = MessageBox.Show(strMsg1, strCaption1, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
                            if (DialogResult.Cancel == dlgResult)
                            {
                                Manager.WriteLog("Cancel called..");
                                processContinue = false;
                                return;
                            }
                        }
                    }

                    if (Prompts.BMR)
                    {
                        // Remote types always restore Full Image Backups as VHD files to the
                        // redirected location.
                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                        {
                            Filters.BMR_VHDRestore = true;
                            Filters.Original_Location = false;
                        }
                        else
                        {
                            // A local restore still pointing at the original location is asked
                            // whether to write a VHD file instead. If a folder was already chosen
                            // earlier, VHD restore is set without asking.
                            if (Filters.Original_Location)
                            {
                                if (bLoadCustom)
                                {
                                    strMsg = getcultureText(langfile, "GarleVik", "Msg17", "Full Image Backups can be restored to a VHD file instead of restoring  back to the original or a different volume.") + "\n";
                                    strMsg += getcultureText(langfile, "GarleVik", "Msg18", "Select 'Yes' to restore the selected volume as a VHD file.") + "\n";
                                    strMsg += getcultureText(langfile, "GarleVik", "Msg19", "Select 'No' to restore as a Volume.") + "\n\n";
                                    strMsg += getcultureText(langfile, "GarleVik", "Msg20", "Warning :  Volume Restore will format the destination (target) volume before restoring the data. All existing data will be over-written with the data in the backup file.") + "\n";
                                    strMsg += getcultureText(langfile, "GarleVik", "Msg21", "Note : Minimum free space required for restore is") + lblBytesSelected.Text.ToString();
                                    strCaption = getcultureText(langfile, "GarleVik", "Msg22", "Full Image Backup - Restore to VHD file?");
                                }
                                else
                                {
                                    strMsg = "Full Image Backups can be restored to a VHD file instead of restoring back to the original or a different volume.\n";
                                    strMsg += "Select 'Yes' to restore the selected volume as a VHD file.\n";
                                    strMsg += "Select 'No' to restore as a Volume.\n\n";
                                    strMsg += "Warning :  Volume Restore will format the destination (target) volume before restoring the data. All existing data will be over-written with the data in the backup file.\n";
                                    strMsg += "Note : Minimum free space required for restore is " + lblBytesSelected.Text.ToString();
                                    strCaption = "Full Image Backup - Restore to VHD file?";
                                }

                                // Yes requires a folder: picking one switches to VHD at that
                                // folder, and cancelling aborts the restore. No leaves
                                // BMR_VHDRestore as it was.
                                if (DialogResult.Yes == MessageBox.Show(strMsg, strCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                                {
                                    if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                                    {
                                        Filters.BMR_VHDRestore = true;
                                        Filters.Original_Location = false;
                                        Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                                    }
                                    else
                                    {
                                        Filters.BMR_VHDRestore = false;
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                Filters.BMR_VHDRestore = true;
                            }
                        }
                    }

                    // Exchange mailbox items can be written to PST files in a folder instead of
                    // going back to the server.
                    if (Prompts.EXCHANGE_MAILBOX)
                    {
                        string strExchangeVer = "";

                        if (bLoadCustom)
                        {
                            strMsg = getcultureText(langfile, "GarleVik", "Msg23", "Exchange Server") + " " + strExchangeVer + " " + getcultureText(langfile, "GarleVik", "Msg24", "data can be restored to PST file format, instead of restoring back to Exchange Server.") + "\n";
                            strMsg += getcultureText(langfile, "GarleVik", "Msg25", "Select 'Yes' to restore selected mailboxes to PST format?") + "\n";
                            strMsg += getcultureText(langfile, "GarleVik", "Msg26", "Select 'No' to restore to Exchange Server");
                            strCaption = getcultureText(langfile, "GarleVik", "Msg27", "Restore to PST file?");
                        }
                        else
                        {
                            strMsg = "Exchange Server " + strExchangeVer + " data can be restored to PST file format, instead of restoring back to Exchange Server.\n";
                            strMsg += "Select 'Yes' to restore selected mailboxes to PST format?\n";
                            strMsg += "Select 'No' to restore to Exchange Server";
                            strCaption = "Restore to PST file?";
                        }

                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                        {
                            // Remote types always redirect mailboxes to the current
                            // Restore_Location.
                            Filters.EXCH_REDIRECT_LOCATION = Filters.Restore_Location;
                            Filters.EXCH_REDIRECT = true;
                        }
                        else
                        {
                            dlgResult = MessageBox.Show(strMsg, strCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                            if (DialogResult.Yes == dlgResult)
                            {
                                // If the user answers Yes before any redirect was chosen, a folder
                                // is requested. That folder becomes both the PST folder and
                                // Restore_Location, and cancelling aborts. Otherwise the earlier
                                // redirect folder is reused.
                                if (Filters.Original_Location)
                                {
                                    if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                                    {
                                        Filters.EXCH_REDIRECT_LOCATION = fldrChangeLocation.SelectedPath;
                                        Filters.Restore_Location = Filters.EXCH_REDIRECT_LOCATION;
                                    }
                                    else
                                    {
                                        processContinue = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    Filters.EXCH_REDIRECT_LOCATION = Filters.Restore_Location;
                                }


                                // The redirect is switched on only when a folder is actually
                                // known; an empty location turns it off.
                                if (!string.IsNullOrEmpty(Filters.EXCH_REDIRECT_LOCATION))
                                {
                                    Manager.WriteLog("Exchange Redirect Location: " + Filters.EXCH_REDIRECT_LOCATION, 0);
                                    Filters.EXCH_REDIRECT = true;
                                }
                                else
                                    Filters.EXCH_REDIRECT = false;

                            }
                            else if (DialogResult.No == dlgResult)
                            {
                                Filters.EXCH_REDIRECT = false;
                            }
                            else if (DialogResult.Cancel == dlgResult)
                            {
                                processContinue = false;
                                return;
                            }
                        }
                    }

                    // VMware items are not restored to the original location, so local types are
                    // told this and offered the folder picker. Cancelling the picker after OK
                    // keeps the original location and continues; Cancel on the message aborts.
                    // Remote types skip this prompt.
                    if (Prompts.VMWare && Filters.Original_Location)
                    {
                        if (bLoadCustom)
                        {
                            strMsg = getcultureText(langfile, "GarleVik", "Msg29", "VMware cannot be restored to original location. Please redirect the restore to another location");
                            strCaption = getcultureText(langfile, "GarleVik", "Msg28", "Redirect VM Restore");
                        }
                        else
                        {
                            strMsg = "VMware cannot be restored to original location. Please redirect the restore to another location";
                            strCaption = "Redirect VM Restore";
                        }

                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                        { }
                        else
                        {
                            if (DialogResult.OK == MessageBox.Show(strMsg, strCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk))
                            {
                                if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                                {
                                    Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                                    Filters.Original_Location = false;
                                }
                            }
                            else
                                return;
                        }
                    }

                    // Hyper-V selections get the same handling as the VMware prompt.
                    if (Prompts.HyperV && Filters.Original_Location)
                    {
                        if (bLoadCustom)
                        {
                            strMsg = getcultureText(langfile, "GarleVik", "Msg29", "HyperV restore must requuire redirect location. Please choose redirect restore location");
                            strCaption = getcultureText(langfile, "GarleVik", "Msg28", "Redirect Hyperv Restore");
                        }
                        else
                        {
                            strMsg = "HyperV restore must requuire redirect location. Please choose redirect restore location";
                            strCaption = "Redirect HyperV Restore";
                        }

                        strMsg = "HyperV restore must requuire redirect location. Please choose redirect restore location";
                        strCaption = "Redirect HyperV Restore";

                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                        { }
                        else
                        {
                            if (DialogResult.OK == MessageBox.Show(strMsg, strCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk))
                            {
                                if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                                {
                                    Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                                    Filters.Original_Location = false;
                                }
                            }
                            else
                                return;
                        }
                    }
                    #endregion

                    // Every cancel path above returns, so reaching here means the restore
                    // proceeds.
                    if (processContinue)
                    {
                        // Restore_All is cleared for this selection-based restore, and resume
                        // information is stored before the progress form opens.
                        Filters.Restore_All = false;

                        set_Resume_Info();

                        // The form is hidden, not closed, and RestoreProgress is shown
                        // non-modally, so this handler returns as soon as the new form appears.
                        this.Hide();

                        RestoreProgress frmRestore = new RestoreProgress();
                        frmRestore.Show();
                    }
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(btnRestore_Click) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Shows the date pickers the selected filter needs: index 0 hides both, indexes 1 to 3
        /// show only the From date, and index 4 shows a From/To range. Any other index leaves
        /// visibility unchanged.
        /// </summary>
        private void cmbDate_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (cmbDate.SelectedIndex == 0)
                {
                    lblDtFrom.Visible = false;
                    dtpFrom.Visible = false;
                    lblDtTo.Visible = false;
                    dtpTo.Visible = false;

                }
                else if (cmbDate.SelectedIndex == 1)
                {
                    lblDtFrom.Visible = true;
                    dtpFrom.Visible = true;
                    lblDtTo.Visible = false;
                    dtpTo.Visible = false;
                }
                else if (cmbDate.SelectedIndex == 2)
                {
                    lblDtFrom.Visible = true;
                    dtpFrom.Visible = true;
                    lblDtTo.Visible = false;
                    dtpTo.Visible = false;
                }
                else if (cmbDate.SelectedIndex == 3)
                {
                    lblDtFrom.Visible = true;
                    dtpFrom.Visible = true;
                    lblDtTo.Visible = false;
                    dtpTo.Visible = false;

                }
                else if (cmbDate.SelectedIndex == 4)
                {
                    lblDtFrom.Visible = true;
                    dtpFrom.Visible = true;
                    lblDtTo.Visible = true;
                    dtpTo.Visible = true;
                    // To must be at least one day after From; a From on day 10 makes day 11 the
                    // earliest allowed To. The picker moves a To value that is already earlier up
                    // to the new minimum.
                    dtpTo.MinDate = dtpFrom.Value.AddDays(1);
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(cmbDate_SelectedIndexChanged) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Rebuilds the file selection from the catalogue. Database maintenance runs first, then
        /// the tree and grid are emptied, the resume INI is removed, and Reset_Marked_Files runs.
        /// Every step before that last one runs on the UI thread, including the reindex
        /// confirmation prompt.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            WriteGdriveInfo();

            // Under RUN_Via_SourceCode a notice is shown, and Reset_Marked_Files later runs inline
            // instead of on thMain.
            if (Manager.RUN_Via_SourceCode) MessageBox.Show("Threads-Mode disabled.");

            // Views are added only for Access databases, before UpdateDefaultValues, whose Access
            // branch reads [FullCatalog].
            if (DBConn.DB_Type == (int)DB_TYPE.Access) //Access
                Add_Dynamic_Views();

            // May block on a confirmation dialog and a full reindex before the grid is cleared.
            UpdateDefaultValues();

            tvwSelection.Nodes.Clear();
            sgFiles.DataSource = null;
            sgFiles.Columns.Clear();
            sgFiles.Controls.Clear();
            Reset_Progress();
            sgFiles.Rows.Clear();
            sgFiles.Clear_BindingList();

            #region CheckBoxHeader
            try
            {
                // The select-all header checkbox is reset and hidden along with the old rows.
                GRID_SELECT_ALL_CHECKED = false;
                checkboxHeader.Visible = false;
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp- " + exp.Message.ToString(), 4);
            }
            #endregion

            txtSearchFile.Enabled = false;
            
            // The previous resume file is deleted, so a new search starts without resume state.
            delete_ResumeRestoreINI();

            // Set before Reset_Marked_Files starts, because that method reads Manager.Status when
            // it finishes.
            Manager.Status = "BIND-TREE";
            Manager.SubStatus = "BIND-TREE-Start";

            // Filters are refreshed before Reset_Marked_Files reads its REVERSE_SPLIT,
            // UPDATE_FILEINDEX and UPDATE_NULL_VALUES flags.
            set_Filter_Variables();

            if (!Manager.RUN_Via_SourceCode)
            {
                // The worker thread is started without being joined, so the handler returns while
                // the catalogue updates continue; thMain holds the most recently started thread.
                thMain = new Thread(() => Reset_Marked_Files());
                thMain.Start();
            }
            else
                Reset_Marked_Files();
        }
    }
}
