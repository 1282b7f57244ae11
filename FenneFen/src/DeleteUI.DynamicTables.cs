/*
 * Brings the database schema up to date and fills two filter drop-downs on the delete form. Tables
 * are probed with a SELECT TOP 1 query, and a null result from get_Data is taken to mean the table
 * is absent. In that case a CREATE TABLE statement is run through set_Data, written for whichever
 * dialect DBConn.DB_Type selects. Columns are added the same way by Add_Missing_Columns, which
 * Add_Dynamic_Columns calls with a fixed list of table, column, type and default. Each method
 * catches its own exceptions and logs them with Manager.WriteLog, so a failure inside one call is
 * logged rather than thrown to the caller.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Windows.Forms;

namespace FenneFen
{
    public partial class DeleteUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Creates the named table when the probe query returns null. Five names are known:
        /// Split_Data, CloudDrive, LongPaths256, BBCatalog and HyperVCatalog. An existing table is
        /// left untouched, even if its columns differ from the CREATE text below.
        /// </summary>
        private void Add_Dynamic_Table(string sTableName)
        {

            // This empty table is only a starting value; get_Data replaces it on the next call.
            System.Data.DataTable dTable1 = new System.Data.DataTable();
            try
            {

                Manager.WriteLog("Calling check_Split_table()...");
                // The table name goes into the SQL text inside square brackets, so a name with
                // spaces still parses.
                string sQuery1 = "SELECT TOP 1 * FROM [" + sTableName + "]";
                dTable1 = get_Data(sQuery1);
                // A null result is read as the table not existing. A table that exists but has no
                // rows comes back non-null, so it is not recreated.
                if (dTable1 == null)
                {
                    string sQuery = "";
                    // The SQL branch uses IDENTITY keys, PRIMARY KEY constraints and, for
                    // Split_Data, a foreign key to Catalog(ID). Split_Data therefore needs Catalog
                    // to exist before it can be created.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    {
                        if (sTableName == "Split_Data")
                        {
                            sQuery = "CREATE TABLE [dbo].[Split_Data]([SplitID] [BIGINT] IDENTITY(1,1) NOT NULL,[CatID] [BIGINT] NOT NULL FOREIGN KEY REFERENCES Catalog(ID),[SplitName] nvarchar(255) NOT NULL,[StoreName] nvarchar(255) NOT NULL,[SplitSize] [BIGINT] NOT NULL,[SplitType] Varchar(5) NOT NULL,[CreatedDate] varchar(30) NOT NULL,[RStatus] [int] NULL,[GoogleDriveFileID] nvarchar(255) NULL,[OneDriveFileID] nvarchar(255) NULL,PRIMARY KEY (SplitID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "CloudDrive")

                        {
                            sQuery = "CREATE TABLE [dbo].[CloudDrive]([CloudID] [int] IDENTITY(1,1) NOT NULL,[CloudType] [int] NOT NULL,[SetID] [int] NOT NULL,[AccessKey] [VARCHAR](255) NOT NULL,[SecretKey] [VARCHAR](255) NULL,[BucketName] [VARCHAR](255) NULL,[Region] [VARCHAR](255) NULL,[RootFolder] [VARCHAR](255) NULL,[VersionNo] [VARCHAR](255) NULL,[Status] [int] NOT NULL,[CreatedDate] [datetime] NULL,[UpdatedDate] [datetime] NULL,PRIMARY KEY (CloudID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "LongPaths256")

                        {
                            sQuery = "CREATE TABLE [dbo].[LongPaths256]([LPathID] [BIGINT] IDENTITY(1,1) NOT NULL,[SourceFolder] [nvarchar](MAX) NULL,[SourceFile] [nvarchar](MAX) NULL,[DestFolder] [nvarchar](MAX) NULL,[DestFile] [nvarchar](MAX) NULL,[SetNameID] [int] NULL,[Extension] [VARCHAR](10) NULL,PRIMARY KEY (LPathID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "BBCatalog")

                        {

                            sQuery = "CREATE TABLE [dbo].[BBCatalog]([BBCatID] [BIGINT] IDENTITY(1,1) NOT NULL,[DateStamp] [datetime] NULL,[FileName] nvarchar(1000) NULL,[SetNameID] [int] NULL,[FileCount] [int] NULL,[FileSize] [BIGINT] NULL,[Status] [int] NULL,PRIMARY KEY (BBCatID)) ON [PRIMARY]";
                        }
                        else if (sTableName == "HyperVCatalog")
                        {
                            sQuery = "CREATE TABLE [HyperVCatalog]([HyperVCatID] [BIGINT] IDENTITY(1,1) NOT NULL,[StartDateStamp] [datetime] NULL,[EndDateStamp] [datetime] NULL,[HyperVName] nvarchar(1000) NULL,[SetNameID] [int] NULL,[FileCount] [BIGINT] NULL,[FileSize] [BIGINT] NULL,[IsDifferential] [BIT] NULL DEFAULT(0),[FullRefID] [BIGINT] NULL,[Status] [int] NULL,PRIMARY KEY (HyperVCatID)) ON [PRIMARY]";
                        }

                    }
                    else
                    {
                        // The non-SQL branch uses Number, Text(n), Memo, DateTime, Bit and
                        // Autoincrement. Here Split_Data and CloudDrive get plain Number ids with
                        // no key or constraint, and CloudDrive has no CreatedDate or UpdatedDate
                        // columns.
                        if (sTableName == "Split_Data")
                        {
                            sQuery = "CREATE TABLE [Split_Data]([SplitID] Number, [CatID] Number, [SplitName] Text(255), [StoreName] Text(255), [SplitSize] Number, [SplitType] Text(5), [CreatedDate] Text(30), [RStatus] Number, [GoogleDriveFileID] Text(255), [OneDriveFileID] Text(255))";
                        }
                        else if (sTableName == "CloudDrive")

                        {
                            sQuery = "CREATE TABLE [CloudDrive]([CloudID] Number,[CloudType] Number,[SetID] Number,[AccessKey] Text(255), [SecretKey] Text(255), [BucketName] Text(255), [Region] Text(255), [RootFolder] Text(255), [VersionNo] Text(255), [Status] Number)";
                        }
                        else if (sTableName == "LongPaths256")

                        {
                            sQuery = "CREATE TABLE [LongPaths256]([LPathID] Autoincrement,[SourceFolder] Memo,[SourceFile] Memo,[DestFolder] Memo,[DestFile] Memo,[SetNameID] Number,[Extension] Text(10))";
                        }
                        else if (sTableName == "BBCatalog")

                        {
                            sQuery = "CREATE TABLE [BBCatalog]([BBCatID] Autoincrement,[DateStamp] DateTime,[FileName] Memo,[SetNameID] Number,[FileCount] Number,[FileSize] Number,[Status] Number)";
                        }
                        else if (sTableName == "HyperVCatalog")
                        {
                            sQuery = "CREATE TABLE [HyperVCatalog]([HyperVCatID] Autoincrement,[StartDateStamp] DateTime,[EndDateStamp] DateTime,[HyperVName] Memo,[SetNameID] Number,[FileCount] Number,[FileSize] Number,[IsDifferential] Bit,[FullRefID] Number,[Status] Number)";
                        }

                    }
                    // For a name not matched above, sQuery stays empty and is still passed to
                    // set_Data. Success is logged only when set_Data returns a positive value.
                    if (set_Data(sQuery) > 0)
                    {
                        Manager.WriteLog(sTableName + "Table added sucessfully.", 1);
                    }
                }
            }
            catch (Exception e1)
            {
                // Only the exception message is logged, so the caller cannot tell whether the
                // probe or the CREATE failed.
                Manager.WriteLog("Excp(Add_Dynamic_Table) - " + e1.Message.ToString());
            }
            // Drops the local reference; the method returns nothing, and its effect is in the
            // database and the log.
            dTable1 = null;
        }

        /// <summary>
        /// Probes CloudDrive. When the probe returns null it creates CloudDrive, then re-reads
        /// it. It adds RStatus to Split_Data only if the table that was read has at least
        /// one row.
        /// </summary>
        private void check_CloudDrive_table()
        {

            // Placeholder only; the probe result from get_Data replaces it.
            System.Data.DataTable dTable = new System.Data.DataTable();
            try
            {
                Manager.WriteLog("Calling check_CloudDrive_table()...");
                string sQuery1 = "SELECT TOP 1 * FROM [CloudDrive]";
                dTable = get_Data(sQuery1);
                // A null probe means CloudDrive is missing. The CREATE text matches the CloudDrive
                // case in Add_Dynamic_Table for both dialects.
                if (dTable == null)
                {
                    string sQuery = "";
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    {
                        sQuery = "CREATE TABLE [dbo].[CloudDrive]([CloudID] [int] IDENTITY(1,1) NOT NULL,[CloudType] [int] NOT NULL,[SetID] [int] NOT NULL,[AccessKey] [VARCHAR](255) NOT NULL,[SecretKey] [VARCHAR](255) NULL,[BucketName] [VARCHAR](255) NULL,[Region] [VARCHAR](255) NULL,[RootFolder] [VARCHAR](255) NULL,[VersionNo] [VARCHAR](255) NULL,[Status] [int] NOT NULL,[CreatedDate] [datetime] NULL,[UpdatedDate] [datetime] NULL,PRIMARY KEY (CloudID)) ON [PRIMARY]";
                    }
                    else
                    {
                        sQuery = "CREATE TABLE [CloudDrive]([CloudID] Number,[CloudType] Number,[SetID] Number,[AccessKey] Text(255), [SecretKey] Text(255), [BucketName] Text(255), [Region] Text(255), [RootFolder] Text(255), [VersionNo] Text(255), [Status] Number)";
                    }
                    // The table is read again only after a positive set_Data result. If creation
                    // fails, dTable stays null and the column step below is skipped.
                    if (set_Data(sQuery) > 0)
                    {
                        sQuery1 = "SELECT TOP 1 * FROM [CloudDrive]";
                        dTable = get_Data(sQuery1);
                    }
                }

                if (dTable != null)
                {
                    // A freshly created CloudDrive has no rows, so on that run the RStatus step
                    // does not happen. It happens on a later call, once CloudDrive holds at least
                    // one row.
                    if (dTable.Rows.Count > 0)
                    {
                        // The column check is made against the CloudDrive result set, while the
                        // ALTER and UPDATE below act on Split_Data.
                        if (!Manager.CheckColumnExists(dTable, "RStatus"))
                        {
                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                                sQuery1 = "ALTER TABLE [Split_Data] ADD RStatus int";
                            else
                                sQuery1 = "ALTER TABLE [Split_Data] ADD RStatus Number";
                            // The ALTER result is ignored. Only the UPDATE that follows decides
                            // which message is logged.
                            set_Data(sQuery1);
                            // Sets every existing Split_Data row to RStatus 0, so older rows carry
                            // a value instead of NULL.
                            sQuery1 = "UPDATE [Split_Data] SET [RStatus] = 0";

                            // The count here is the number of rows updated. If Split_Data is
                            // empty, the failure message is logged even when the ALTER worked.
                            if (set_Data(sQuery1) > 0)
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
            dTable = null;

        }


        /// <summary>
        /// Applies the current column list, one Add_Missing_Columns call per entry. Each call adds
        /// a column only if it is missing, so running this on every start is harmless to an
        /// up-to-date schema. The SQL and non-SQL lists must be kept in step by hand.
        /// </summary>
        private void Add_Dynamic_Columns()
        {
            try
            {
                // Both branches list the same columns in the same order, differing only in type
                // names. SQL uses int, BIGINT, Varchar(n) and Bit, where the other branch uses
                // Number, Text(n) and YesNo.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {

                    // A fourth argument of "NIL" means the numeric default in the last argument, 0
                    // here, is written into existing rows. Any other text is placed into the
                    // UPDATE as a literal, so "''" sets an empty string.
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "int", "NIL", 0);
                    // Brackets are passed with the column name because it is compared through
                    // CheckColumnExists and also inserted verbatim into ALTER and UPDATE.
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
                    // RCatalogDflt gets BBCatID and DBXID only in the SQL branch; the non-SQL list
                    // has no RCatalogDflt entries.
                    Add_Missing_Columns("[RCatalogDflt]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "BIGINT", "NIL", 0);
                    // This entry passes an empty default rather than "NIL" or "''".
                    // Add_Missing_Columns appends that text verbatim after the equals sign.
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);
                    Add_Missing_Columns("[RCatalogDflt]", "DBXID", "int", "NIL", 0);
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
                    // YesNo here stands in for the SQL branch's Bit; existing rows are then set to
                    // 0.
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
            catch (Exception ee)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ee.Message.ToString(), 0);
            }
        }


        /// <summary>
        /// Same structure as Add_Dynamic_Columns with a shorter list. It has no PType on SETNAMES
        /// and no HyperVCatID on CATALOG in either branch. Its exception log uses the
        /// Add_Dynamic_Columns label, so the two cannot be told apart in the log.
        /// </summary>
        private void Add_Dynamic_Columns_OLD()
        {
            try
            {
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {

                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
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
                    Add_Missing_Columns("[RCatalogDflt]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);
                    Add_Missing_Columns("[RCatalogDflt]", "DBXID", "int", "NIL", 0);


                }
                else
                {

                    Add_Missing_Columns("[SETNAMES]", "RStatus", "Number", "NIL", 0);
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


                }

            }
            catch (Exception ee)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ee.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Adds one column to one table if it is absent, then fills it for existing rows. For
        /// example, ("[CATALOG]", "S3ID", "int", "NIL", 0) runs "ALTER TABLE [CATALOG] ADD S3ID
        /// int" and then "UPDATE [CATALOG] SET S3ID = 0". Passing "''" instead of "NIL" makes the
        /// second statement end in "= ''".
        /// </summary>
        private void Add_Missing_Columns(string sTable, string sColName, string sColType, string sDefValue, int iDefValue)
        {
            System.Data.DataTable dTable1 = new System.Data.DataTable();
            try
            {
                //for backward compatibility
                string sQuery1 = "SELECT TOP 1 * FROM " + sTable;
                // TOP 1 is enough because only the column schema of the result is needed; rows are
                // not inspected. A table with zero rows still reports its columns.
                dTable1 = get_Data(sQuery1);
                // A null result means the table could not be read, so nothing is added and a
                // failure line is logged.
                if (dTable1 != null)
                {
                    // When the column already exists, nothing is run and nothing is logged, which
                    // keeps repeated calls quiet.
                    if (!Manager.CheckColumnExists(dTable1, sColName))
                    {
                        string sQry = "";
                        // Table name, column name and type are concatenated as given, so callers
                        // supply any brackets and the dialect-specific type.
                        sQry = "ALTER TABLE " + sTable + " ADD " + sColName + " " + sColType;
                        Manager.WriteLog("Add_Missing_Columns() => " + sQry);
                        // The ALTER result is not checked. The UPDATE runs even if the ALTER
                        // failed, and that UPDATE then fails or changes nothing.
                        set_Data(sQry);
                        // "NIL" is the marker that picks the integer default; every other
                        // sDefValue is used as raw SQL text.
                        if (sDefValue == "NIL")
                            sQry = "UPDATE " + sTable + " SET " + sColName + " = " + iDefValue;
                        else
                            sQry = "UPDATE " + sTable + " SET " + sColName + " = " + sDefValue;
                        Manager.WriteLog("Add_Missing_Columns() => " + sQry);
                        // Success is judged by rows updated, so adding a column to an empty table
                        // logs the "Unable to add" line even though the column now exists.
                        if (set_Data(sQry) > 0)
                            Manager.WriteLog(sColName + " column added sucessfully in " + sTable);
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
            dTable1 = null;
        }

        /// <summary>
        /// Refills the location filter with a fixed list in English, unlike BindDate, which has no
        /// localized variant. Clearing first means repeated calls do not duplicate entries.
        /// </summary>
        private void BindBackupLocation()
        {
            try
            {
                cmbDeleteLocation.Items.Clear();
                cmbDeleteLocation.Items.Add("All");
                cmbDeleteLocation.Items.Add("Local");
                cmbDeleteLocation.Items.Add("Cloud");
                cmbDeleteLocation.Items.Add("Server");
                cmbDeleteLocation.Items.Add("AmazonS3");
                cmbDeleteLocation.Items.Add("GDrive");
                cmbDeleteLocation.Items.Add("Wasabi");
                cmbDeleteLocation.Items.Add("HaveDisk");
                cmbDeleteLocation.Items.Add("Dropbox");
                // Index 0 is "All", so the filter starts unrestricted.
                cmbDeleteLocation.SelectedIndex = 0;
                // The drop-down width is set only after all items are in the list, and is computed
                // from the combo box itself.
                cmbDeleteLocation.DropDownWidth = ComboBoxDropDownWidth(cmbDeleteLocation);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupLocation) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Refills the date filter with five options in a fixed order: All, On Date, Before Date,
        /// After Date, Between Dates. Clearing first means repeated calls do not duplicate entries.
        /// </summary>
        private void BindDate()
        {
            try
            {
                cmbDate.Items.Clear();
                // Both branches add the options in the same order, so a selected index means the
                // same option whether or not custom text is loaded.
                if (bLoadCustom)
                {
                    // Each call passes a language file, a section, a key and the English text that
                    // the other branch uses as-is.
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
                // Selecting index 0 puts the filter on "All", or its localized text, each time the
                // list is rebuilt.
                cmbDate.SelectedIndex = 0;
                cmbDate.DropDownWidth = ComboBoxDropDownWidth(cmbDate);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindDate) - " + ex.Message.ToString(), 0);
            }
        }

    }
}
