/*
 * Brings the backup catalog database schema up to date and fills the restore form's filter combo
 * boxes. BindBackupSets drives the work. It reads SetNames and adds missing SetNames columns, then
 * creates missing tables through Add_Dynamic_Table and adds missing columns through
 * Add_Dynamic_Columns and Add_Missing_Columns. Finally it re-reads SetNames and binds the rows,
 * led by an All entry, to cmbBackupset and the shared Manager.lstSetNames. Each schema helper
 * probes a table with SELECT TOP 1, treats a null result from get_Data as the table being absent,
 * and treats a missing column as the trigger for an ALTER TABLE followed by an UPDATE that fills
 * the new column, picking SQL Server or Access types from DBConn.DB_Type. Each method logs
 * exceptions from its work through Manager.WriteLog rather than passing them on, and
 * BindBackupLocation and BindDate fill fixed option lists and select the first entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.OleDb;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Linq;
using Xceed.Zip;
using Xceed.FileSystem;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// Date filter choice; BindDate fills it with five entries in a fixed order (All, On Date,
        /// Before Date, After Date, Between Dates) and selects All.
        /// </summary>
        private ComboBox cmbDate;
        /// <summary>
        /// Backup location filter; BindBackupLocation fills it with All, Cloud, Have a Disk, Local
        /// and Server in that order.
        /// </summary>
        private ComboBox cmbBackupLocation;
        /// <summary>
        /// Backup set picker, data-bound by BindBackupSets to lstSetNames with SetID as value and
        /// SetName as display text; index 0 is the synthetic All entry with SetID 0.
        /// </summary>
        private ComboBox cmbBackupset;

        /// <summary>
        /// Runs the schema upgrade steps and then binds backup sets, and the order matters.
        /// SetNames is read first so AddColumn_PSQL_In_SetNames can check its columns. Tables are
        /// created before Add_Dynamic_Columns adds columns to Split_Data. SetNames is read again
        /// afterwards so the bound rows carry any columns just added. If the second read returns
        /// null or no rows, cmbBackupset is left unbound and only its drop-down width is set.
        /// </summary>
        private void BindBackupSets()
        {
            try
            {
                Manager.WriteLog("Calling BindBackupSets()...");
                try
                {
                   
                    // This first read serves as the column probe for the PSQL/MySQL upgrade; its
                    // rows are not bound.
                    string sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                    DataTable dtSetNames = get_Data(sSQL);
                    AddColumn_PSQL_In_SetNames(dtSetNames);
                    // Split_Data has to exist before Add_Dynamic_Columns runs, because that step
                    // adds RStatus and drive ID columns to it.
                    Add_Dynamic_Table("Split_Data");
                    Add_Dynamic_Table("CloudDrive");
                    Add_Dynamic_Table("BBCatalog");
                    Add_Dynamic_Table("HyperVCatalog");
                    Add_Dynamic_Columns();
                    // Only Access databases get SetDefaultValue_RStatus at this point.
                    if (DBConn.DB_Type == (int)DB_TYPE.Access) SetDefaultValue_RStatus();
                    // AddColumn_PSQL_In_SetNames reassigns only its own parameter, so the table is
                    // read again here to get rows with the current column set.
                    sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                    dtSetNames = get_Data(sSQL);
                    if (dtSetNames != null)
                    {
                        Manager.WriteLog("SetNames Count - " + dtSetNames.Rows.Count);
                        if (dtSetNames.Rows.Count > 0)
                        {
                            // Reset before scanning the rows; any set whose RStatus is above zero
                            // turns Resume_Restore back on, so it ends true when at least one set
                            // has such a status.
                            Filters.Resume_Restore = false;
                            // Synthetic first entry with SetID 0 and empty credentials, so
                            // whenever sets are bound, combo index 0 stands for all sets.
                            lstSetNames.Add(new Set_Names { SetID = 0, SetName = "All", RStatus = 0, IsPlugin = false, SQLInstance = "", SQLUser = "", SQLPass = "", PSQLInstance = "", PSQLPort = "", PSQLUser = "", PSQLPass = "", MySQLInstance = "", MySQLPort = "", MySQLUser = "", MySQLPass = "" });
                            foreach (DataRow row in dtSetNames.Rows)
                            {
                                // ID is parsed from its string form as a 16-bit value; an ID above
                                // 32767 throws OverflowException, which the catch below logs,
                                // leaving the combo unbound and lstSetNames holding only the
                                // entries added so far.
                                int iSetID = Convert.ToInt16(row["ID"].ToString());
                                string sSetName = row["Name"].ToString();
                                short sRStatus = 0;
                                // A null RStatus counts as 0, and only values above zero set
                                // Resume_Restore.
                                if (!row.IsNull("RStatus")) sRStatus = Convert.ToInt16(row["RStatus"]);
                                if (sRStatus > 0) Filters.Resume_Restore = true;

                                string sSQLInstance = "";
                                string sSQLUser = "";
                                string sSQLPass = "";
                                // Each credential group has its own try so that a column absent
                                // from the table (DataRow.IsNull throws ArgumentException for an
                                // unknown column name) leaves only that group empty instead of
                                // aborting the row.
                                try
                                {
                                    // Null column values become empty strings, so every Set_Names
                                    // field is non-null.
                                    sSQLInstance = (!row.IsNull("SQLInstance")) ? row["SQLInstance"].ToString() : "";
                                    sSQLUser = (!row.IsNull("SQLUser")) ? row["SQLUser"].ToString() : "";
                                    sSQLPass = (!row.IsNull("SQLPass")) ? row["SQLPass"].ToString() : "";
                                }
                                catch { }

                                string sPSQLInstance = "";
                                string sPSQLPort = "";
                                string sPSQLUser = "";
                                string sPSQLPass = "";
                                try
                                {
                                    sPSQLInstance = (!row.IsNull("PSQLInstance")) ? row["PSQLInstance"].ToString() : "";
                                    sPSQLPort = (!row.IsNull("PSQLPort")) ? row["PSQLPort"].ToString() : "";
                                    sPSQLUser = (!row.IsNull("PSQLUser")) ? row["PSQLUser"].ToString() : "";
                                    sPSQLPass = (!row.IsNull("PSQLPass")) ? row["PSQLPass"].ToString() : "";
                                }
                                catch { }

                                string sMySQLInstance = "";
                                string sMySQLPort = "";
                                string sMySQLUser = "";
                                string sMySQLPass = "";
                                try
                                {
                                    sMySQLInstance = (!row.IsNull("MySQLInstance")) ? row["MySQLInstance"].ToString() : "";
                                    sMySQLPort = (!row.IsNull("MySQLPort")) ? row["MySQLPort"].ToString() : "";
                                    sMySQLUser = (!row.IsNull("MySQLUser")) ? row["MySQLUser"].ToString() : "";
                                    sMySQLPass = (!row.IsNull("MySQLPass")) ? row["MySQLPass"].ToString() : "";
                                }
                                catch { }

                                // Every set read from the table is added with IsPlugin false,
                                // after the All entry.
                                lstSetNames.Add(new Set_Names { SetID = iSetID, SetName = sSetName, RStatus = sRStatus, IsPlugin = false, SQLInstance = sSQLInstance, SQLUser = sSQLUser, SQLPass = sSQLPass, PSQLInstance = sPSQLInstance, PSQLPort = sPSQLPort, PSQLUser = sPSQLUser, PSQLPass = sPSQLPass, MySQLInstance = sMySQLInstance, MySQLPort = sMySQLPort, MySQLUser = sMySQLUser, MySQLPass = sMySQLPass });
                            }
                            // Clears directly added items before the list is attached as
                            // DataSource.
                            cmbBackupset.Items.Clear();
                            cmbBackupset.ValueMember = "SetID";
                            cmbBackupset.DisplayMember = "SetName";
                            // Display follows list order: All first, then the sets sorted by Name
                            // as the query returned them.
                            cmbBackupset.DataSource = lstSetNames;
                            // Manager receives the same list instance, so later changes to
                            // lstSetNames are visible there as well.
                            Manager.lstSetNames = lstSetNames;
                        }
                    }
                    // Runs even when nothing was bound, sizing the drop-down from its current
                    // contents through ComboBoxDropDownWidth.
                    cmbBackupset.DropDownWidth = ComboBoxDropDownWidth(cmbBackupset);
                }
                catch (Exception ex)
                {
                    // An exception anywhere in the upgrade or binding steps ends them here; the
                    // remaining steps are skipped, but the method still reaches the status update
                    // below.
                    Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
            }
            // Outside both try blocks, so the status advances to the resume check whether or not
            // binding succeeded.
            Manager.SubStatus = "Resume Check";
        }

        /// <summary>
        /// Adds the four PSQL and four MySQL connection columns to SetNames in a single ALTER when
        /// PSQLInstance is missing, then sets all eight to empty strings. PSQLInstance alone is
        /// checked as the marker for the whole group. The upgrade runs only when the passed table
        /// is non-null and has at least one row; otherwise the failure message is logged and
        /// nothing is altered.
        /// </summary>
        private void AddColumn_PSQL_In_SetNames(DataTable dtSetNames)
        {
            string sSQL = "";
            try
            {
                Manager.WriteLog("Calling AddColumn_PSQL_In_SetNames()...");
                if (dtSetNames != null)
                {
                    if (dtSetNames.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtSetNames, "PSQLInstance"))
                        {
                            // SQL Server gets nVarchar and Varchar types; any other DB_Type gets
                            // Access Text types of the same lengths.
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [SetNames] ADD PSQLInstance nVarchar(200), PSQLPort Varchar(10), PSQLUser nVarchar(100), PSQLPass nVarchar(100), MySQLInstance nVarchar(200), MySQLPort Varchar(10), MySQLUser nVarchar(100), MySQLPass nVarchar(100)";
                            else
                                sSQL = "ALTER TABLE [SetNames] ADD PSQLInstance Text(200), PSQLPort Text(10), PSQLUser Text(100), PSQLPass Text(100), MySQLInstance Text(200), MySQLPort Text(10), MySQLUser Text(100), MySQLPass Text(100)";
                            // The ALTER result is not checked; success is judged only from the
                            // UPDATE that follows.
                            set_Data(sSQL);

                            sSQL = "UPDATE [SetNames] SET [PSQLInstance] = '', [PSQLPort] = '', [PSQLUser] = '', [PSQLPass] = '', [MySQLInstance] = '', [MySQLPort] = '', [MySQLUser] = '', [MySQLPass] = ''";
                            // The success message needs set_Data to return more than zero for the
                            // UPDATE; any other result logs the failure message.
                            if (set_Data(sSQL) > 0)
                            {
                                Manager.WriteLog("PSQL/MySQL columns added sucessfully in SetNames.");

                                sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                                dtSetNames = get_Data(sSQL);
                            }
                            else
                                Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
                }
                else
                    Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_PSQL_In_SetNames) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Same pattern as the PSQL upgrade for a single RStatus column on SetNames: int on SQL
        /// Server, Number otherwise, then every row set to 0. It needs a non-null table with at
        /// least one row, and checks RStatus itself as the marker.
        /// </summary>
        private void AddColumn_RStatus_In_SetNames(DataTable dtSetNames)
        {
            string sSQL = "";
            try
            {
                Manager.WriteLog("Calling AddColumn_RStatus_In_SetNames()...");
                if (dtSetNames != null)
                {
                    if (dtSetNames.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtSetNames, "RStatus"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [SetNames] ADD RStatus int";
                            else
                                sSQL = "ALTER TABLE [SetNames] ADD RStatus Number";
                            set_Data(sSQL);

                            sSQL = "UPDATE [SetNames] SET [RStatus] = 0";
                            if (set_Data(sSQL) > 0)
                            {
                                Manager.WriteLog("RStatus column added sucessfully in SetNames.");

                                sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                                dtSetNames = get_Data(sSQL);
                            }
                            else
                                Manager.WriteLog("Unable to add RStatus column in SetNames.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add RStatus column in SetNames.", 0);
                }
                else
                    Manager.WriteLog("Unable to add RStatus column in SetNames.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_RStatus_In_SetNames) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Upgrades Catalog when GoogleDriveFileID is missing by adding seven columns in one ALTER
        /// (RStatus, BitBackupModule, Split, SplitCount and three text columns). It then sets the
        /// numeric and flag columns to 0 and the text columns to empty strings. An empty or
        /// unreadable Catalog is not upgraded, and a failure message is logged.
        /// </summary>
        private void AddColumn_RStatus_In_Catalog()
        {
            string sSQL = "";
            DataTable dtCatalog = new DataTable();
            try
            {
                Manager.WriteLog("Calling AddColumn_RStatus_In_Catalog()...");
                // TOP 1 keeps the probe small; only the column set of the result matters.
                sSQL = "SELECT TOP 1 * FROM [CATALOG]";
                dtCatalog = get_Data(sSQL);
                if (dtCatalog != null)
                {
                    if (dtCatalog.Rows.Count > 0)
                    {
                        // GoogleDriveFileID is the marker for the whole seven-column group, which
                        // is added in one statement.
                        if (!Manager.CheckColumnExists(dtCatalog, "GoogleDriveFileID"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [Catalog] ADD RStatus int,  BitBackupModule int, [Split] Bit, SplitCount int, GoogleDriveFileID Varchar(255),  OneDriveFileID Varchar(255), CloudBackupLocation Varchar(50)";
                            else
                                sSQL = "ALTER TABLE [Catalog] ADD RStatus Number,  BitBackupModule Number, [Split] Yes/No, SplitCount Number, GoogleDriveFileID Text(255),  OneDriveFileID Text(255), CloudBackupLocation Text(50)";
                            set_Data(sSQL);

                            // Filling every column keeps existing catalog rows from holding NULL
                            // in the new columns.
                            sSQL = "UPDATE [Catalog] SET [RStatus] = 0,  BitBackupModule = 0, [Split] = 0, SplitCount = 0, GoogleDriveFileID = '', OneDriveFileID = '', CloudBackupLocation = ''";
                            if (set_Data(sSQL) > 0)
                                Manager.WriteLog("RStatus column added sucessfully in Catalog.");
                            else
                                Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
                }
                else
                    Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_RStatus_In_Catalog) - " + ex.Message.ToString());
            }
            dtCatalog = null;
        }

        /// <summary>
        /// Adds SplitThreshold, ChunkThreshold, Split and CloudBackupLocation to Schedule in one
        /// ALTER when SplitThreshold is missing. It then sets the thresholds and the flag to 0 and
        /// the location to an empty string. Like the other AddColumn_ methods, it needs a non-null
        /// result with at least one row.
        /// </summary>
        private void AddColumn_Split_In_Schedule()
        {
            string sSQL = "";
            DataTable dtSchedule = new DataTable();
            try
            {
                Manager.WriteLog("Calling AddColumn_Split_In_Schedule()...");
                sSQL = "SELECT TOP 1 * FROM [Schedule]";
                dtSchedule = get_Data(sSQL);
                if (dtSchedule != null)
                {
                    if (dtSchedule.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtSchedule, "SplitThreshold"))
                        {
                            // The Split flag is Bit on SQL Server and Yes/No on Access; the other
                            // types follow the same int/Number and Varchar/Text split.
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [Schedule] ADD  SplitThreshold int, ChunkThreshold int, [Split] Bit, CloudBackupLocation Varchar(50)";
                            else
                                sSQL = "ALTER TABLE [Schedule] ADD  SplitThreshold Number, ChunkThreshold Number, [Split] Yes/No, CloudBackupLocation Text(50)";
                            set_Data(sSQL);

                            sSQL = "UPDATE [Schedule] SET  SplitThreshold = 0, ChunkThreshold = 0, [Split] = 0, CloudBackupLocation = ''";
                            if (set_Data(sSQL) > 0)
                                Manager.WriteLog("SplitThreshold column added sucessfully in Schedule.");
                            else
                                Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
                }
                else
                    Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_Split_In_Schedule) - " + ex.Message.ToString());
            }
            dtSchedule = null;
        }

        /// <summary>
        /// Creates the named table when probing it returns null. The known names are Split_Data,
        /// CloudDrive, LongPaths256, BBCatalog and HyperVCatalog, each with a SQL Server and an
        /// Access definition; any other name leaves the CREATE text empty. A table that can be
        /// read, even an empty one, is left untouched, and no columns are added here.
        /// </summary>
        private void Add_Dynamic_Table(string sTableName)
        {
            DataTable dtTable = new DataTable();
            try
            {
                Manager.WriteLog("Calling check_Split_table()...");
                // The name is wrapped in brackets and concatenated into the SQL; BindBackupSets
                // passes literal table names.
                string sSQL = "SELECT TOP 1 * FROM [" + sTableName + "]";
                dtTable = get_Data(sSQL);
                // A null DataTable from get_Data is taken to mean the table does not exist yet.
                if (dtTable == null)
                {
                    string sCreateSQL = "";

                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        if (sTableName == "Split_Data")
                        {
                            // CatID carries a foreign key to Catalog(ID), so on SQL Server Catalog
                            // must already exist for this CREATE to succeed.
                            sCreateSQL = "CREATE TABLE [dbo].[Split_Data]([SplitID] [BIGINT] IDENTITY(1,1) NOT NULL,[CatID] [BIGINT] NOT NULL FOREIGN KEY REFERENCES Catalog(ID),[SplitName] nvarchar(255) NOT NULL,[StoreName] nvarchar(255) NOT NULL,[SplitSize] [BIGINT] NOT NULL,[SplitType] Varchar(5) NOT NULL,[CreatedDate] varchar(30) NOT NULL,[RStatus] [int] NULL,[GoogleDriveFileID] nvarchar(255) NULL,[OneDriveFileID] nvarchar(255) NULL,PRIMARY KEY (SplitID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "CloudDrive")
                        {
                            sCreateSQL = "CREATE TABLE [dbo].[CloudDrive]([CloudID] [int] IDENTITY(1,1) NOT NULL,[CloudType] [int] NOT NULL,[SetID] [int] NOT NULL,[AccessKey] [VARCHAR](255) NOT NULL,[SecretKey] [VARCHAR](255) NULL,[BucketName] [VARCHAR](255) NULL,[Region] [VARCHAR](255) NULL,[RootFolder] [VARCHAR](255) NULL,[VersionNo] [VARCHAR](255) NULL,[Status] [int] NOT NULL,[CreatedDate] [datetime] NULL,[UpdatedDate] [datetime] NULL,PRIMARY KEY (CloudID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "LongPaths256")
                        {
                            sCreateSQL = "CREATE TABLE [dbo].[LongPaths256]([LPathID] [BIGINT] IDENTITY(1,1) NOT NULL,[SourceFolder] [nvarchar](MAX) NULL,[SourceFile] [nvarchar](MAX) NULL,[DestFolder] [nvarchar](MAX) NULL,[DestFile] [nvarchar](MAX) NULL,[SetNameID] [int] NULL,[Extension] [VARCHAR](10) NULL,PRIMARY KEY (LPathID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "BBCatalog")
                        {
                            sCreateSQL = "CREATE TABLE [dbo].[BBCatalog]([BBCatID] [BIGINT] IDENTITY(1,1) NOT NULL,[DateStamp] [datetime] NULL,[FileName] nvarchar(1000) NULL,[SetNameID] [int] NULL,[FileCount] [int] NULL,[FileSize] [BIGINT] NULL,[Status] [int] NULL,PRIMARY KEY (BBCatID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "HyperVCatalog")
                        {
                            // IsDifferential defaults to 0 for rows inserted without it; FullRefID
                            // is a nullable BIGINT.
                            sCreateSQL = "CREATE TABLE [HyperVCatalog]([HyperVCatID] [BIGINT] IDENTITY(1,1) NOT NULL,[StartDateStamp] [datetime] NULL,[EndDateStamp] [datetime] NULL,[HyperVName] nvarchar(1000) NULL,[SetNameID] [int] NULL,[FileCount] [BIGINT] NULL,[FileSize] [BIGINT] NULL,[IsDifferential] [BIT] NULL DEFAULT(0),[FullRefID] [BIGINT] NULL,[Status] [int] NULL,PRIMARY KEY (HyperVCatID)) ON [PRIMARY]";
                        }

                    }
                    else
                    {
                        // The Access definitions use Number, Text, Memo and DateTime without keys.
                        // Split_Data and CloudDrive take their IDs as plain Number columns, while
                        // LongPaths256, BBCatalog and HyperVCatalog use Autoincrement. The Access
                        // CloudDrive definition has no CreatedDate or UpdatedDate columns.
                        if (sTableName == "Split_Data")
                        {
                            sCreateSQL = "CREATE TABLE [Split_Data]([SplitID] Number, [CatID] Number, [SplitName] Text(255), [StoreName] Text(255), [SplitSize] Number, [SplitType] Text(5), [CreatedDate] Text(30), [RStatus] Number, [GoogleDriveFileID] Text(255), [OneDriveFileID] Text(255))";
                        }
                        else if (sTableName == "CloudDrive")
                        {
                            sCreateSQL = "CREATE TABLE [CloudDrive]([CloudID] Number,[CloudType] Number,[SetID] Number,[AccessKey] Text(255), [SecretKey] Text(255), [BucketName] Text(255), [Region] Text(255), [RootFolder] Text(255), [VersionNo] Text(255), [Status] Number)";
                        }
                        else if (sTableName == "LongPaths256")
                        {
                            sCreateSQL = "CREATE TABLE [LongPaths256]([LPathID] Autoincrement,[SourceFolder] Memo,[SourceFile] Memo,[DestFolder] Memo,[DestFile] Memo,[SetNameID] Number,[Extension] Text(10))";
                        }
                        else if (sTableName == "BBCatalog")
                        {
                            sCreateSQL = "CREATE TABLE [BBCatalog]([BBCatID] Autoincrement,[DateStamp] DateTime,[FileName] Memo,[SetNameID] Number,[FileCount] Number,[FileSize] Number,[Status] Number)";
                        }
                        else if (sTableName == "HyperVCatalog")
                        {
                            sCreateSQL = "CREATE TABLE [HyperVCatalog]([HyperVCatID] Autoincrement,[StartDateStamp] DateTime,[EndDateStamp] DateTime,[HyperVName] Memo,[SetNameID] Number,[FileCount] Number,[FileSize] Number,[IsDifferential] Bit,[FullRefID] Number,[Status] Number)";
                        }

                    }
                    // Only a positive set_Data result is logged; otherwise nothing is logged here
                    // apart from any exception caught below.
                    if (set_Data(sCreateSQL) > 0)
                    {
                        Manager.WriteLog(sTableName + "Table added sucessfully.", 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Table) - " + ex.Message.ToString());
            }
            dtTable = null;
        }

        /// <summary>
        /// Ensures CloudDrive exists, creating it with the same definitions as Add_Dynamic_Table
        /// and re-reading it after a create reported as successful. The column step that follows
        /// runs only when the CloudDrive read returns at least one row, so right after the table is
        /// created empty it does nothing.
        /// </summary>
        private void check_CloudDrive_table()
        {
            DataTable dtCloudDrive = new DataTable();
            try
            {
                Manager.WriteLog("Calling check_CloudDrive_table()...");
                string sSQL = "SELECT TOP 1 * FROM [CloudDrive]";
                dtCloudDrive = get_Data(sSQL);
                if (dtCloudDrive == null)
                {
                    string sCreateSQL = "";
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        sCreateSQL = "CREATE TABLE [dbo].[CloudDrive]([CloudID] [int] IDENTITY(1,1) NOT NULL,[CloudType] [int] NOT NULL,[SetID] [int] NOT NULL,[AccessKey] [VARCHAR](255) NOT NULL,[SecretKey] [VARCHAR](255) NULL,[BucketName] [VARCHAR](255) NULL,[Region] [VARCHAR](255) NULL,[RootFolder] [VARCHAR](255) NULL,[VersionNo] [VARCHAR](255) NULL,[Status] [int] NOT NULL,[CreatedDate] [datetime] NULL,[UpdatedDate] [datetime] NULL,PRIMARY KEY (CloudID)) ON [PRIMARY]";
                    }
                    else
                    {
                        sCreateSQL = "CREATE TABLE [CloudDrive]([CloudID] Number,[CloudType] Number,[SetID] Number,[AccessKey] Text(255), [SecretKey] Text(255), [BucketName] Text(255), [Region] Text(255), [RootFolder] Text(255), [VersionNo] Text(255), [Status] Number)";
                    }
                    if (set_Data(sCreateSQL) > 0)
                    {
                        sSQL = "SELECT TOP 1 * FROM [CloudDrive]";
                        dtCloudDrive = get_Data(sSQL);
                    }
                }
                if (dtCloudDrive != null)
                {
                    if (dtCloudDrive.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtCloudDrive, "RStatus"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [Split_Data] ADD RStatus int";
                            else
                                sSQL = "ALTER TABLE [Split_Data] ADD RStatus Number";
                            set_Data(sSQL);

                            sSQL = "UPDATE [Split_Data] SET [RStatus] = 0";
                            if (set_Data(sSQL) > 0)
                            {
                                Manager.WriteLog("RStatus column added sucessfully in Split_Data.");
                            }
                            else
                                Manager.WriteLog("Unable to add RStatus column in Split_Data.", 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(check_CloudDrive_table) - " + ex.Message.ToString());
            }
            dtCloudDrive = null;
        }

        /// <summary>
        /// Adds each column the schema may still lack, one Add_Missing_Columns call at a time, so
        /// existing columns are skipped and an error on one call does not stop the rest. The SQL
        /// Server and Access lists name the same 22 table and column pairs in the same order,
        /// differing only in type names (int/Number, Varchar/Text, Bit/YesNo, BIGINT/Number).
        /// Split_Data entries depend on Add_Dynamic_Table having created that table first.
        /// </summary>
        private void Add_Dynamic_Columns()
        {
            try
            {
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    // NIL with 0 means numeric columns are filled with 0; text columns instead
                    // pass the literal '' so they become empty strings.
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "Bit", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "int", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "HyperVCatID", "BIGINT", "NIL", 0);
                }
                else
                {
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "YesNo", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "Number", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "BBCatID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Text(150)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "HyperVCatID", "Number", "NIL", 0);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Probes sTable with SELECT TOP 1 and, if sColName is absent from the result, runs ALTER
        /// TABLE sTable ADD sColName sColType and then fills the new column. sDefValue is pasted
        /// into the UPDATE as SQL text, and the string NIL switches to iDefValue. Example:
        /// ("[CATALOG]", "S3ID", "int", "NIL", 0) gives ALTER TABLE [CATALOG] ADD S3ID int, then
        /// UPDATE [CATALOG] SET S3ID = 0; with "''" the UPDATE ends in = ''. Unlike the AddColumn_
        /// methods, an empty table is not skipped.
        /// </summary>
        private void Add_Missing_Columns(string sTable, string sColName, string sColType, string sDefValue, int iDefValue)
        {
            DataTable odt = new DataTable();
            try
            {
                string sSQL = "SELECT TOP 1 * FROM " + sTable;
                odt = get_Data(sSQL);
                // A null result means the table could not be read, so nothing is altered and the
                // failure message is logged.
                if(odt != null)
                {
                    if (!Manager.CheckColumnExists(odt, sColName))
                    {
                        string sNewSQL = "";
                        sNewSQL = "ALTER TABLE " + sTable + " ADD " + sColName + " " + sColType;
                        set_Data(sNewSQL);

                        if (sDefValue == "NIL")
                            sNewSQL = "UPDATE " + sTable + " SET " + sColName + " = " + iDefValue;
                        else
                            sNewSQL = "UPDATE " + sTable + " SET " + sColName + " = " + sDefValue;

                        // Success depends on the UPDATE's set_Data result being above zero; the
                        // ALTER's own result is not checked.
                        if (set_Data(sNewSQL) > 0)
                        {
                            Manager.WriteLog(sColName + " column added sucessfully in " + sTable);

                            // Only a newly added PType column, matched case-insensitively,
                            // triggers SetDefaultValue_Ptype; it does not run when the column
                            // already existed or the UPDATE result was not positive.
                            if (sColName.ToLower() == "ptype")
                            {
                                SetDefaultValue_Ptype();
                            }
                        }
                        else
                            Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, 0);
                    }
                }
                else
                    Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Missing_Columns) - " + ex.Message.ToString());
            }
            odt = null;
        }

        /// <summary>
        /// Rebuilds the location list with labels from getcultureText in a fixed order, then
        /// selects the first entry, All.
        /// </summary>
        private void BindBackupLocation()
        {
            try
            {
                cmbBackupLocation.Items.Clear();
                // getcultureText reads the key from langfile in the GarleVik section. The last
                // argument is the English text used when the key is not found.
                cmbBackupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmballloc", "All"));
                cmbBackupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmbcloud", "Cloud"));
                cmbBackupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmbhavedisk", "Have a Disk"));
                cmbBackupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmblocal", "Local"));
                cmbBackupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmbserver", "Server"));
                // Setting SelectedIndex raises SelectedIndexChanged for any handler already
                // attached to the combo.
                cmbBackupLocation.SelectedIndex = 0;
                cmbBackupLocation.DropDownWidth = ComboBoxDropDownWidth(cmbBackupLocation);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupLocation) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Fills the date filter; bLoadCustom selects labels from getcultureText, otherwise fixed
        /// English text is used. Both branches add the same five entries in the same order, so an
        /// index means the same choice either way.
        /// </summary>
        private void BindDate()
        {
            try
            {
                cmbDate.Items.Clear();
                if (bLoadCustom)
                {
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbAll", "All"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbondate", "On Date"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbbeforedate", "Before Date"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbafterdate", "After Date"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbbetweendates", "Between Dates"));
                }
                else
                {
                    cmbDate.Items.Add("All");
                    cmbDate.Items.Add("On Date");
                    cmbDate.Items.Add("Before Date");
                    cmbDate.Items.Add("After Date");
                    cmbDate.Items.Add("Between Dates");
                }
                // Index 0 is All in both branches, and setting it raises SelectedIndexChanged for
                // any attached handler.
                cmbDate.SelectedIndex = 0;
                // The drop-down width is recomputed after filling, since the localized labels can
                // be longer than the English ones.
                cmbDate.DropDownWidth = ComboBoxDropDownWidth(cmbDate);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindDate) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
