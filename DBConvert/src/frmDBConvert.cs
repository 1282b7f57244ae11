/*
 * Runs a wizard that copies a Jet/Access catalog file into a newly created SQL Server database.
 * The source step checks that the backup.mdb file exists. The destination step builds connection
 * strings from the chosen instance and login mode, drops and recreates the target database through
 * master, and runs fixed CREATE TABLE and CREATE VIEW scripts in order. PerformBulkCopy reads each
 * source table, paging Catalog, and passes every DataTable to TransferData, which bulk copies it
 * or inserts it row by row. After a load with no counted errors, the code adds an index, fills
 * Catalog.FileIndex, adjusts server settings and records the connection in the registry.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Data.OleDb;
using Microsoft.Win32;

namespace DBConvert
{
    public partial class frmDBConvert : Form
    {
        /// <summary>
        /// CREATE TABLE scripts filled by getTableQueries and run in array order by btnNext_Click
        /// against the new database; null until getTableQueries has run.
        /// </summary>
        private string[] aTables;
        /// <summary>
        /// CREATE VIEW scripts filled by getViewQueries; they run after every table exists, because
        /// each view selects from tables or from views earlier in the array.
        /// </summary>
        private string[] aViews;
        /// <summary>
        /// Created in frmDBConvert_Load and used by almost every method, so any step that writes to
        /// the log depends on the form having loaded first.
        /// </summary>
        protected LogWriter log;
        /// <summary>
        /// Overwritten by each WriteRegistry call and read after UpdateRegKeys to pick the final
        /// status text. It starts false, so a run in which no registry value is written also ends
        /// with the registry error message.
        /// </summary>
        private bool bUpdateRegisry = false;
        /// <summary>
        /// Application folder read from the registry at load time. It locates the source
        /// backup.mdb, the default log, the form icon and the client program started by Finish.
        /// Like the other static fields here, it keeps its value across instances of the form in
        /// one process.
        /// </summary>
        static string sDBPath = "";
        static string sAccessDBName = "backup.mdb";
        /// <summary>
        /// Target database name. The existence check, the drop-and-create script and the data file
        /// path all upper-case it first.
        /// </summary>
        static string sSQLDBName = "RBBACKUP";
        static string sSQLDataRoot = "";
        /// <summary>
        /// Shared failure counter: TransferData, the two row-by-row inserters and PerformBulkCopy's
        /// outer catch each add to it. After PerformBulkCopy returns, any value above 0 selects the
        /// error texts and skips the index, FileIndex, server-setting and registry steps.
        /// </summary>
        private long lngExcpCount = 0;
        /// <summary>
        /// OLE DB connection string for the source file, built in btnNext_Click and also read by
        /// getRecordsCount through TransferData.
        /// </summary>
        static string sConnString_AccessDB = "";
        /// <summary>
        /// Text of the latest source-versus-target row count, built by getRecordsCount and logged
        /// by TransferData after each table or page.
        /// </summary>
        static string sRecCount = "";
        static string sRowsCopied = "";
        /// <summary>
        /// Connection string for the target database, built in btnNext_Click and read by the table,
        /// view, copy, count, index and FileIndex steps.
        /// </summary>
        static string sConnString_SQLDB = "";
        static string sSQLInstanceName = "";
        /// <summary>
        /// Catalog page size set in PerformBulkCopy; the value there is at most 200000.
        /// </summary>
        static int iRowsPerBatch = 0;
        /// <summary>
        /// Log file path. It is only computed when empty, so a value set earlier in the process
        /// survives a new form instance.
        /// </summary>
        static string sLogFileName = "";
        /// <summary>
        /// Filtered table of named instances on this machine built by getInstanceName; the instance
        /// combo box is filled by LoadInstances instead.
        /// </summary>
        DataTable dtSQLInstance = new DataTable();
        public frmDBConvert()
        {
            InitializeComponent();
            // The wizard keeps its designed size because maximizing is turned off.
            this.MaximizeBox = false;
        }

        /// <summary>
        /// Prepares the first wizard step: it finds the application folder, starts a fresh log,
        /// shows the source panel and prefills the fields that btnNext_Click reads. The whole body
        /// sits in one try whose catch is empty, so an exception stops the remaining setup without
        /// any message.
        /// </summary>
        private void frmDBConvert_Load(object sender, EventArgs e)
        {

            try
            {
                // The ApplicationFolder value is tried first and ClientDB under the same key only
                // when that is missing or empty. GetRegKeyValue itself falls back to the
                // Wow6432Node view of each key as well.
                sDBPath = GetRegKeyValue("FennoVik, Inc.\\Remote Backup\\Settings", "ApplicationFolder");
                if (string.IsNullOrEmpty(sDBPath))
                    sDBPath = GetRegKeyValue("FennoVik, Inc.\\Remote Backup\\Settings", "ClientDB");

                // With no name set yet, the log goes into the application folder; AppendBS makes
                // sure a separator comes before the file name.
                if (string.IsNullOrEmpty(sLogFileName))
                    sLogFileName = AppendBS(sDBPath) + "DBConvertLog.log";
                // Each run starts a new log by deleting the old file; a failure to delete is
                // ignored so the form still opens.
                try
                {
                    if (File.Exists(sLogFileName))
                    {
                        File.Delete(sLogFileName);
                    }
                }
                catch (Exception ex)
                { }

                // The icon is set only when the file exists, because the Icon constructor would
                // throw on a missing file.
                if (File.Exists(sDBPath + "/RBIcon.ico"))
                {
                    this.Icon = new Icon(sDBPath + "/RBIcon.ico");
                }

                log = new LogWriter(sLogFileName);
                btnBrowse.Visible = false;
                log.WriteLog("Database Conversion:");
                log.WriteLog("--------------------");

                log.WriteLog("Loading Form_Load()...");

                // pnlSource and pnlDestination share one location and size inside gbDBConvert, and
                // pnlProgress covers the same area on the form. Each wizard step is shown by
                // bringing its panel to the front and sending the others back; btnBack_Click and
                // btnNext_Click use the same three calls.
                pnlProgress.SendToBack();
                pnlDestination.SendToBack();
                pnlSource.BringToFront();

                lblError.Text = "";
                lblDataSource.Text = "";
                lblHeading.Text = "Catalog Source";
                lblSubHeading.Text = "";
                btnBack.Enabled = false;

                // The source path is fixed to backup.mdb in the application folder and the box is
                // disabled, with the Browse button hidden, so the user cannot pick another file.
                txtFilename.Text = AppendBS(sDBPath) + sAccessDBName;
                txtFilename.Enabled = false;

                // The database name is shown for information only: txtDatabase is disabled in the
                // designer, and the scripts and connection strings use sSQLDBName or a literal
                // name instead of this box.
                txtDatabase.Text = sSQLDBName;
                // 200000 is both the default and the ceiling PerformBulkCopy applies, and an entry
                // of 0 is turned into 200000 there as well.
                txtRowsPerBatch.Text = "200000";
                lblRowsPerBatch.Enabled = true;
                txtRowsPerBatch.Enabled = true;
                lblDatabase.Enabled = false;

                // The SQL Server setup folder comes from SQLDataRoot, or SQLPath when that is
                // empty, and gives a data file path such as C:\SQL\Data\RBBACKUP.mdf for a root of
                // C:\SQL. The box and its label stay hidden and the create script does not include
                // this path.
                sSQLDataRoot = GetRegKeyValue(@"Microsoft\Microsoft SQL Server\MSSQL.1\Setup", "SQLDataRoot");
                if (string.IsNullOrEmpty(sSQLDataRoot))
                    sSQLDataRoot = GetRegKeyValue(@"Microsoft\Microsoft SQL Server\MSSQL.1\Setup", "SQLPath");
                txtDataFilePath.Text = AppendBS(sSQLDataRoot) + "Data\\" + sSQLDBName.ToUpper() + ".mdf";

                // Builds dtSQLInstance from a network enumeration of SQL Server sources; an
                // exception from the enumeration itself ends the rest of this load setup through
                // the outer catch.
                getInstanceName();
                // Windows authentication is checked in the designer, so the credential fields
                // start disabled; rbUseWindowsAuthentication_CheckedChanged keeps them in step
                // after that.
                if (rbUseWindowsAuthentication.Checked == true)
                {
                    rbUseSQLAuthentication.Checked = false;
                    lblUsername.Enabled = false;
                    txtUsername.Enabled = false;
                    lblPassword.Enabled = false;
                    txtPassword.Enabled = false;
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog oBrowse = new FolderBrowserDialog();
            oBrowse.ShowNewFolderButton = false;
            DialogResult result = oBrowse.ShowDialog();
            if (result == DialogResult.OK)
            {
                cmbServerName.SelectedText = oBrowse.SelectedPath;
                Environment.SpecialFolder root = oBrowse.RootFolder;
            }
        }

        /// <summary>
        /// Returns to the source step and resets its headings; Back is disabled on the first step
        /// and Next enabled so the user can move forward again.
        /// </summary>
        private void btnBack_Click(object sender, EventArgs e)
        {
            pnlProgress.SendToBack();
            pnlDestination.SendToBack();
            pnlSource.BringToFront();
            lblError.Text = "";
            lblDataSource.Text = "";
            lblHeading.Text = "Catalog Source";
            lblSubHeading.Text = "From where do you want to copy the data from?";

            // Removes any data binding from the instance list when going back.
            cmbServerName.DataSource = null;

            btnBack.Enabled = false;
            btnNext.Enabled = true;


        }

        /// <summary>
        /// Handles both forward moves. From the source step it shows the destination panel; from
        /// the destination step, with an instance chosen, it runs the whole conversion inside this
        /// one call on the UI thread. Because lblHeading is set to the destination text before the
        /// later check, a click with an empty instance box only loads the instance list, and the
        /// next click runs the conversion.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            string strConnectionString_Master = "";

            // The file must exist and its path must contain backup.mdb; string.Contains is
            // case-sensitive, so a path ending in BACKUP.MDB goes to the else branch at the end.
            if (File.Exists(txtFilename.Text) && txtFilename.Text.Contains("backup.mdb"))
            {
                pnlProgress.SendToBack();
                pnlSource.SendToBack();
                pnlDestination.BringToFront();
                lblError.Text = "";
                lblDataSource.Text = "Microsoft SQL Server";
                lblHeading.Text = "Microsoft SQL Server Connection Parameters";
                lblSubHeading.Text = "To where do you want to copy the data to?";

                txtDataFilePath.Enabled = false;

                btnBack.Enabled = true;

                bool bProceed = false;
                bool bOverwrite = false;

                int iRecordsSelected = 0;
                // The batch size is checked before anything is built or changed. Text such as 2e5
                // or an empty box fails int.TryParse, shows a message and returns with the
                // destination panel already in front.
                if (!int.TryParse(txtRowsPerBatch.Text, out iRecordsSelected))
                {
                    MessageBox.Show("Please enter valid number for (Rows/Batch)", "RBDBConvert");
                    return;
                }

                //For Access DB Connection
                sConnString_AccessDB = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + txtFilename.Text + "; Persist Security Info=False;";

                //If Windows Authentication
                if (rbUseWindowsAuthentication.Checked == true)
                {
                    // With Windows authentication the login is the current Windows account through
                    // SSPI, and Connection Timeout=0 lets the open wait without limit. The
                    // database name is written literally here while the scripts use sSQLDBName, so
                    // both must name the same database.
                    sConnString_SQLDB = "Server=" + cmbServerName.Text + ";Integrated security=SSPI;database=RBBACKUP;Connection Timeout=0";
                }
                else
                {
                    // For SQL authentication both boxes must be non-blank after trimming and the
                    // trimmed values go into the string; when either is blank, sConnString_SQLDB
                    // keeps whatever value it held before.
                    if (txtUsername.Text.Trim() != string.Empty && txtPassword.Text.Trim() != string.Empty)
                        sConnString_SQLDB = "Server=" + cmbServerName.Text.Trim() + ";Database=" + "RBBACKUP" + ";User Id=" + txtUsername.Text.Trim() + ";Password=" + txtPassword.Text.Trim() + ";Connection Timeout=0";
                }

                try
                {
                    // lblHeading was set to exactly this text a few lines above, so only the
                    // instance box decides here: empty means load the instance list, anything else
                    // starts the conversion.
                    if (lblHeading.Text == "Microsoft SQL Server Connection Parameters" && cmbServerName.Text != "")
                    {
                        // frmLoading is shown while the source dates are adjusted. DoEvents and
                        // Refresh let it paint, and the one-second pause keeps it visible, since
                        // all the work runs on the UI thread.
                        frmLoading ofrm = new frmLoading();
                        try
                        {
                            ofrm.Show();
                            Application.DoEvents();
                            this.Refresh();
                            System.Threading.Thread.Sleep(1000);
                            Application.DoEvents();

                            // This writes to the source Access file itself before anything is
                            // copied: Catalog dates before 1 January 1900 are moved to that day.
                            // The returned row count is not checked, and a failure only hides the
                            // loading form.
                            int intResult = UpdateOLDDateInCatalog(sConnString_AccessDB);

                            ofrm.Hide();
                        }
                        catch (Exception ex)
                        {
                            ofrm.Hide();
                        }

                        // The script drops the target database when one with the upper-cased name
                        // exists and then creates an empty one, so answering Yes below discards
                        // the existing database. It runs through master because a database cannot
                        // be dropped from a connection that is using it.
                        string sCreateDBQuery = "IF EXISTS (SELECT * FROM MASTER.DBO.SYSDATABASES WHERE [NAME] = '" + sSQLDBName.ToUpper()
                                            + "') DROP DATABASE [" + sSQLDBName.ToUpper()
                                            + "] CREATE DATABASE [" + sSQLDBName.ToUpper() + "]";
                        //To Create New Database
                        if (rbUseWindowsAuthentication.Checked == true)
                        {
                            // Same login as sConnString_SQLDB but aimed at master. This Windows
                            // form of the string sets no Connection Timeout, so opening it uses
                            // the client's default wait.
                            strConnectionString_Master = "Server=" + cmbServerName.Text + ";Integrated security=SSPI;database=master";
                        }
                        else
                        {
                            if (txtUsername.Text.Trim() != string.Empty && txtPassword.Text.Trim() != string.Empty)
                                strConnectionString_Master = "Server=" + cmbServerName.Text.Trim() + ";Database=" + "master" + ";User Id=" + txtUsername.Text.Trim() + ";Password=" + txtPassword.Text.Trim() + ";Connection Timeout=0";
                        }

                        // HidePassword masks any password before the string reaches the log file.
                        log.WriteLog("SQL Connection String Master Database : " + HidePassword(strConnectionString_Master.ToString()));
                        // checkDBExists reports 0 for any failure, including a failed login, so an
                        // unreachable server skips this prompt and the failure surfaces when
                        // AddToDB runs the create script.
                        if (checkDBExists(strConnectionString_Master, sSQLDBName.ToUpper()) > 0)
                        {
                            DialogResult answer;
                            answer = MessageBox.Show(sSQLDBName.ToUpper()
                                         + " database already exists in SQL Server. \n Do you want to overwrite the database?"
                                                                    , "Database exists", MessageBoxButtons.YesNo);


                            if (answer == DialogResult.Yes)
                            {
                                bOverwrite = true;
                            }
                            else if (answer == DialogResult.No)
                            {
                                bOverwrite = false;
                                // Declining closes the wizard before anything is created on the
                                // server, although the source file's old dates have already been
                                // adjusted.
                                this.Close();
                                return;
                            }
                        }

                        // The status label and a Refresh are set before the slow steps, because
                        // the UI thread will not repaint on its own until the conversion ends.
                        lblConversionProgress.Text = "Conversion in progress . . .";
                        lblConversionProgress.Visible = true;
                        this.Refresh();
                        lblHeading.Visible = false;

                        log.WriteLog("Creating database...");

                        // ExecuteNonQuery returns -1 for DDL such as DROP or CREATE DATABASE, and
                        // AddToDB returns 0 only when it caught an exception, so any non-zero
                        // result here means the script ran.
                        if (AddToDB(strConnectionString_Master, sCreateDBQuery) != 0)
                        {
                            pnlSource.SendToBack();
                            pnlDestination.SendToBack();
                            pnlProgress.BringToFront();
                            // Setting Minimum to 10 raises the bar's value to 10. PerformBulkCopy
                            // adds Minimum + 7 = 17 per table, giving 27, 44, 61, 78 and 95; the
                            // sixth table reaches the Maximum of 100, where the bar stays for the
                            // remaining eight of the fourteen tables.
                            pbProgress.Minimum = 10;
                            pbProgress.Maximum = 100;

                            // aTables holds fourteen CREATE TABLE scripts and a trailing blank
                            // entry; they run against the new database through sConnString_SQLDB.
                            getTableQueries();
                            if (aTables.Length > 0)
                            {
                                log.WriteLog("Creating tables...");

                                for (int i = 0; i < aTables.Length; i++)
                                {
                                    // A blank entry is skipped and counted as success. On the
                                    // first script that fails, its text is kept in sCreateDBQuery
                                    // for the error label and the loop stops, leaving the later
                                    // tables uncreated.
                                    if (aTables[i] != "" && AddToDB(sConnString_SQLDB, aTables[i]) == 0)
                                    {
                                        sCreateDBQuery = aTables[i].ToString();
                                        bProceed = false;
                                        break;
                                    }
                                    else
                                    {
                                        bProceed = true;
                                    }
                                }

                                log.WriteLog("Creating views...");

                                // Views are created only after the table loop, because each one
                                // selects from tables, and in array order, because several select
                                // from views created earlier in the list.
                                getViewQueries();
                                if (aViews.Length > 0)
                                {
                                    for (int i = 0; i < aViews.Length; i++)
                                    {
                                        if (aViews[i] != "" && AddToDB(sConnString_SQLDB, aViews[i]) == 0)
                                        {
                                            sCreateDBQuery = aViews[i].ToString();
                                            bProceed = false;
                                            break;
                                        }
                                        else
                                        {
                                            bProceed = true;
                                        }
                                    }
                                }

                                // When a script failed, AddToDB already put the server's message
                                // in lblError; the else branch below replaces it with the script
                                // text.
                                if (bProceed)
                                {

                                    log.WriteLog("Importing data...");
                                    log.WriteLog("SQL Connection String : " + HidePassword(sConnString_SQLDB.ToString()));
                                    // table created, now let's populate using bulkcopy

                                    if (PerformBulkCopy(sConnString_AccessDB, sConnString_SQLDB))
                                    {
                                        // PerformBulkCopy can return true while rows or tables
                                        // failed, because TransferData and the row inserters catch
                                        // their own errors and only raise lngExcpCount. That
                                        // counter, not the return value, chooses between the error
                                        // and success texts.
                                        if (lngExcpCount > 0)
                                        {
                                            lblConversionProgress.Text = "Conversion completed with errors.";
                                            lblProgress.Text = "Database conversion unsuccessful.";
                                            this.Refresh();
                                        }
                                        else
                                        {
                                            lblConversionProgress.Text = "Conversion Finished";
                                            lblProgress.Text = "Database conversion finished successfully.";
                                            this.Refresh();
                                            Application.DoEvents();
                                            // Post-load steps run in a fixed order on the filled
                                            // database: the Catalog index, then FileIndex values,
                                            // then server and database settings through master.
                                            // Each one logs and swallows its own errors, so a
                                            // failure does not stop the next, and Finish is
                                            // enabled whatever they report.
                                            frmUpdatingIndex ofrm1 = new frmUpdatingIndex();
                                            try
                                            {
                                                ofrm1.Show();
                                                Application.DoEvents();
                                                this.Refresh();
                                                System.Threading.Thread.Sleep(1000);
                                                Application.DoEvents();

                                                //Updating Index
                                                log.WriteLog("Updating Index Start...");
                                                UpdatingIndex(sConnString_SQLDB);
                                                log.WriteLog("Updating Index End...");

                                                //Updating FileIndex
                                                log.WriteLog("Updating FileIndex Start...");
                                                UpdatingFileIndex(sConnString_SQLDB);
                                                log.WriteLog("Updating FileIndex End...");

                                                log.WriteLog("Updating PrepCommands Start...");
                                                UpdatingSQLPrepCommands(strConnectionString_Master, sConnString_SQLDB);
                                                log.WriteLog("Updating PrepCommands End...");

                                                ofrm1.Hide();
                                            }
                                            catch (Exception ex)
                                            {
                                                ofrm1.Hide();
                                            }
                                            // Next is disabled so the conversion cannot be started
                                            // a second time from this form.
                                            btnNext.Enabled = false;
                                            btnFinish.Enabled = true;

                                            // UpdateRegKeys writes only while lblError is empty,
                                            // and bUpdateRegisry stays false when nothing is
                                            // written, so earlier error text, such as a failed row
                                            // count, ends in the registry error message below.
                                            UpdateRegKeys();
                                            if (!bUpdateRegisry)
                                            {
                                                lblProgress.Text = "Error in updating registry.";
                                                this.Refresh();
                                                log.WriteLog("Error in updating registry.");
                                            }
                                            else
                                            {
                                                log.WriteLog("SUCCESS - " + lblProgress.Text);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (lngExcpCount > 0)
                                        {
                                            lblConversionProgress.Text = "Conversion completed with errors.";
                                            lblProgress.Text = "Database conversion unsuccessful.";
                                            this.Refresh();
                                        }
                                    }
                                }
                                else
                                {
                                    // sCreateDBQuery now holds the failing table or view script,
                                    // so the whole CREATE statement appears in the label and the
                                    // log.
                                    lblError.Text = "Unable to create table " + sCreateDBQuery;
                                    log.WriteLog("Error - " + lblError.Text);
                                }
                            }
                        }
                        else
                        {
                            // Reached when the drop-and-create script failed for any reason,
                            // login, permission or SQL error; AddToDB's message is replaced by
                            // this text.
                            lblError.Text = "Unable to connect to SQL server";
                            log.WriteLog("Error - " + lblError.Text);
                        }
                    }
                    else
                    {
                        // No instance chosen yet: the list is filled and its first entry selected,
                        // and the user clicks Next again to convert.
                        LoadInstances();
                    }
                }
                catch (Exception ex)
                {
                    // An exception not handled by the helpers ends the conversion here with its
                    // message shown; whatever panel was in front stays in front.
                    lblError.Text = ex.Message.ToString();
                    log.WriteLog("Error - " + ex.Message.ToString());
                }
            }
            else
            {
                // Source file missing or misnamed: the wizard returns to the source step with an
                // error text, and Next stays enabled for another try.
                pnlProgress.SendToBack();
                pnlDestination.SendToBack();
                pnlSource.BringToFront();
                lblError.Text = "Choose valid file path";
                lblDataSource.Text = "Data Source : Microsoft Access";
                lblHeading.Text = "Choose a Source";
                lblSubHeading.Text = "From where do you want to copy the data from?";
                cmbServerName.DataSource = null;
                btnBack.Enabled = false;
                btnNext.Enabled = true;

                log.WriteLog("File not exists - " + txtDatabase.Text);

            }
        }

        /// <summary>
        /// Parses the string with SqlConnectionStringBuilder and, when it has a password, replaces
        /// it with five asterisks; keys come back in the builder's own spelling. A string the
        /// builder cannot parse returns empty, so the log line then shows no connection details at
        /// all.
        /// </summary>
        private static string HidePassword(string sConn)
        {
            try
            {
                SqlConnectionStringBuilder oBuilder = new SqlConnectionStringBuilder(sConn);
                if (!string.IsNullOrEmpty(oBuilder.Password))
                    oBuilder.Password = "*****";
                return oBuilder.ConnectionString;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel starts rbClient.exe from this program's own folder, while Finish uses the
            // application folder read from the registry.
            System.Diagnostics.Process.Start(AppendBS(Application.StartupPath) + "rbClient.exe");
            this.Close();
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            // Finish starts the client from sDBPath, the folder found when the form loaded.
            System.Diagnostics.Process.Start(AppendBS(sDBPath) + "rbClient.exe");
            this.Close();
        }

        /// <summary>
        /// The only handler that toggles the credential fields. Radio buttons in one container
        /// uncheck each other, so choosing SQL authentication unchecks the Windows button and
        /// raises this event with Windows unchecked, taking the second branch. Switching back to
        /// Windows clears both boxes, so text typed earlier reaches neither the connection string
        /// nor the registry.
        /// </summary>
        private void rbUseWindowsAuthentication_CheckedChanged(object sender, EventArgs e)
        {

            if (rbUseWindowsAuthentication.Checked == true)
            {
                lblUsername.Enabled = false;
                txtUsername.Enabled = false;
                txtUsername.Text = "";
                lblPassword.Enabled = false;
                txtPassword.Enabled = false;
                txtPassword.Text = "";
                rbUseSQLAuthentication.Checked = false;
            }
            else if (rbUseSQLAuthentication.Checked == true)
            {
                lblUsername.Enabled = true;
                txtUsername.Enabled = true;
                lblPassword.Enabled = true;
                txtPassword.Enabled = true;
                rbUseWindowsAuthentication.Checked = false;
            }
        }

        private void rbUseSQLAuthentication_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Counts rows named sName in SYSDATABASES through the given connection, master in
        /// btnNext_Click, and returns that count, 0 or 1 in practice. The name is passed as a
        /// parameter, so no quoting is needed. Any failure is logged and returned as 0, the same
        /// value as a missing database.
        /// </summary>
        private int checkDBExists(string strConn, string sName)
        {
            int returnValue = 0;
            // Create the Command and Parameter objects.
            string queryString = "SELECT count(*) FROM SYSDATABASES WHERE [Name] = @Name";

            SqlConnection cmdConnection = new SqlConnection(strConn);
            SqlCommand cmdCount = new SqlCommand(queryString, cmdConnection);
            cmdCount.Parameters.AddWithValue("@Name", (object)sName ?? DBNull.Value);
            try
            {
                cmdConnection.Open();
                returnValue = Convert.ToInt32(cmdCount.ExecuteScalar());
            }
            catch (Exception ex)
            {
                returnValue = 0;
                log.WriteLog("Error in checkDBExists() - " + ex.Message.ToString());
            }
            finally
            {
                if (cmdConnection.State == System.Data.ConnectionState.Open)
                {
                    cmdConnection.Close();
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Runs one statement on its own connection and returns ExecuteNonQuery's result. Callers
        /// treat 0 as failure: the catch returns 0 and puts the server message in lblError.
        /// Successful DDL returns -1, while an UPDATE or DELETE that touches no rows would also
        /// return 0.
        /// </summary>
        private int AddToDB(string strConn, string sQuery)
        {
            int returnValue = 0;
            // Create the Command and Parameter objects.

            SqlConnection cmdConnection = new SqlConnection(strConn);
            SqlCommand cmdCount = new SqlCommand(sQuery, cmdConnection);
            try
            {
                cmdConnection.Open();
                returnValue = cmdCount.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                returnValue = 0;
                lblError.Text = ex.Message.ToString();
                log.WriteLog("Error in AddToDB() - " + ex.Message.ToString());
            }
            finally
            {
                if (cmdConnection.State == System.Data.ConnectionState.Open)
                {
                    cmdConnection.Close();
                }
            }
            return returnValue;

        }

        /// <summary>
        /// Builds the CREATE TABLE scripts of the target schema into aTables for btnNext_Click to
        /// run in order; it touches no database, and the try only guards building the strings.
        /// </summary>
        private void getTableQueries()
        {
            try
            {
                string sQuery = "";
                // BackupAudit has a composite key on SetNameID and Extension, so source rows
                // repeating a pair fail the bulk copy with a constraint error and lead
                // TransferData to build its row-by-row report.
                String strSchemaBackupAudit = "CREATE TABLE [dbo].[BackupAudit](" +
                                               "[SetNameID] [int] NOT NULL," +
                                               "[Extension] [nvarchar](5) NOT NULL," +
                                               "[DateStamp] [datetime] NULL," +
                                               "[Status] [int] NULL," +
                                               "[Transferred] [bigint] NULL," +
                                               "[Skipped] [bigint] NULL," +
                                               "[Prepared] [bigint] NULL," +
                                               "[Warnings] [bigint] NULL," +
                                               "[NotStored] [bigint] NULL," +
                                               "[Permanent] [bit] NULL," +
                                               "[Attributes] [nvarchar](255) NULL," +
                                               "[SubFolder] [nvarchar](255) NULL," +
                                               "[Selected] [bigint] NULL," +
                                               "[SelectedBytes] [bigint] NULL," +
                                               "[PreparedBytes] [bigint] NULL," +
                                               "[TransferredBytes] [bigint] NULL," +
                                               "[SkippedBytes] [bigint] NULL," +
                                               "[NotStoredBytes] [bigint] NULL," +
                                               "[HostRcdID] [bigint] NULL," +
                                               "[Plugins] [nvarchar](255) NULL," +
                                               "[ExchBackupType] [int] NULL," +
                                               "[StartTimeStamp] [datetime] NULL," +
                                               "PRIMARY KEY (SetNameID, Extension)) ON [PRIMARY]";

                String strSchemaBackupAuditLog = "CREATE TABLE [dbo].[BackupAuditLog](" +
                               "[ID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[DateStamp] [datetime] NULL," +
                               "[SetNameID] [int] NOT NULL," +
                               "[Extension] [nvarchar](5) NOT NULL," +
                               "[File] [nvarchar](255) NULL," +
                               "[Retry] [bit] NULL," +
                               "[Status] [int] NULL," +
                               "[CatalogID] [int] NULL," +
                               "[Attributes] [nvarchar](255) NULL," +
                               "[Filename] [nvarchar](255) NULL," +
                               "[Exception] [nvarchar](255) NULL," +
                               "[ExcepCode] [bigint] NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                String strSchemaBackupset = "CREATE TABLE [dbo].[BackupSet](" +
                               "[ID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[SetNameID] [int] NOT  NULL," +
                               "[FilePath] [nvarchar](255) NULL," +
                               "[FileName] [nvarchar](255) NULL," +
                               "[FileExt] [nvarchar](255) NULL," +
                               "[Type] [int] NULL," +
                               "[Status] [int] NULL," +
                               "[Permanent] [nvarchar](1) NULL," +
                               "[Temp_Status] [int] NULL," +
                               "[NTFSFileName] [nvarchar](255) NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                String strSchemaBackupsetDflt = "CREATE TABLE [dbo].[BackupSetDflt](" +
                               "[ID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[SetNameID] [int] NULL," +
                               "[FilePath] [nvarchar](255) NULL," +
                               "[FileName] [nvarchar](255) NULL," +
                               "[FileExt] [nvarchar](255) NULL," +
                               "[Type] [int] NULL," +
                               "[Status] [int] NULL," +
                               "[Permanent] [nvarchar](1) NULL," +
                               "[Temp_Status] [int] NULL," +
                               "[NTFSFileName] [nvarchar](255) NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                // ID is IDENTITY, and TransferData's bulk copy sets no KeepIdentity option, so the
                // server numbers Catalog rows itself. [Restore] and [Delete] are bracketed because
                // both are reserved words in SQL Server.
                String strSchemaCatalog = "CREATE TABLE [dbo].[Catalog](" +
                               "[ID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[DateStamp] [datetime] NULL," +
                               "[SetNameID] [int] NOT NULL," +
                               "[Extension] [varchar](5) NULL," +
                               "[File] [nvarchar](255) NULL," +
                               "[Restore] [bit] NULL DEFAULT(0)," +
                               "[Status] [int] NULL," +
                               "[Attributes] [nvarchar](255) NULL," +
                               "[Filename] [nvarchar](255) NULL," +
                               "[StoreMethod] [int] NULL," +
                               "[StoreName] [varchar](255) NULL," +
                               "[LongPathID] [int] NULL," +
                               "[OrigSize] [bigint] NULL," +
                               "[PrepSize] [bigint] NULL," +
                               "[PrepResult] [bigint] NULL," +
                               "[TrfResult] [bigint] NULL," +
                               "[EncryptMethod] [int] NULL," +
                               "[SubFolder] [varchar](15) NULL," +
                               "[Patch] [bigint] NULL," +
                               "[PatchName] [nvarchar](255) NULL," +
                               "[FullPFolder] [varchar](10) NULL," +
                               "[Plugin] [varchar](100) NULL," +
                               "[BackupLocation] [varchar](4) NULL," +
                               "[DependentFolder] [varchar](15) NULL," +
                               "[DependentSN] [varchar](100) NULL," +
                               "[ModifiedDate] [datetime] NULL," +
                               "[PatchResult] [bigint] NULL," +
                               "[LPathID] [bigint] NULL," +
                               "[PartialPurge] [varchar](1) NULL," +
                               "[Delete] [bit] NULL DEFAULT(0)," +
                               "[FileIndex] [int] NULL," +
                               "[FileVersion] [nvarchar](50) NULL," +
                               "[ProcessStage] [varchar]" + " (1) NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                // HostCatalog's CatalogID, Purge and Workfile default to 0, so rows whose source
                // omits these columns get 0 instead of NULL.
                String strSchemaHostCatalog = "CREATE TABLE [dbo].[HostCatalog](" +
                               "[RcdID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[SetNameID] [int] NOT NULL," +
                               "[Extension] [nvarchar](5) NULL," +
                               "[StoreName] [nvarchar](255) NULL," +
                               "[SubFolder] [nvarchar](10) NULL," +
                               "[ChangeFolder] [nvarchar](255) NULL," +
                               "[HostSize] [bigint] NULL," +
                               "[CatalogID] [bigint] NULL DEFAULT(0)," +
                               "[Purge] [bit] NULL DEFAULT(0)," +
                               "[Workfile] [bit] NULL DEFAULT(0)," +
                               "PRIMARY KEY (RcdID)) ON [PRIMARY]";

                // LongPath is nvarchar(max). FullCatalog joins Catalog.LongPathID to PathID, which
                // is why copy_LongPaths keeps the source PathID values.
                String strSchemaLongPaths = "CREATE TABLE [dbo].[LongPaths](" +
                               "[PathID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[LongPath] [nvarchar](max) NULL," +
                               "PRIMARY KEY (PathID)) ON [PRIMARY]";

                // LongPaths256 has an identity LPathID but no primary key, so copy_LongPaths256
                // can insert explicit LPathID values without any key check on them.
                String strSchemaLongPaths256 = "CREATE TABLE [dbo].[LongPaths256](" +
                               "[LPathID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[SourceFolder] [nvarchar](max) NULL," +
                               "[SourceFile] [nvarchar](max) NULL," +
                               "[DestFolder] [nvarchar](max) NULL," +
                               "[DestFile] [nvarchar](max) NULL," +
                               "[SetNameID] [int] NULL," +
                               "[Extension] [varchar](10) NULL) ON [PRIMARY]";

                String strSchemaPatch = "CREATE TABLE [dbo].[Patch](" +
                               "[SetNameID] [int] NOT NULL," +
                               "[CatalogID] [bigint] NULL," +
                               "[FileName] [nvarchar](255) NULL," +
                               "[BasePatchName] [nvarchar](255) NULL," +
                               "[PatchCount] [bigint] NULL," +
                               "[PatchStatus] [bigint] NULL) ON [PRIMARY]";

                // Preferences has no key and every column is nullable, so each source row is
                // copied as it stands, with its defaults only filling columns the source lacks.
                String strSchemaPreferences = "CREATE TABLE [dbo].[Preferences](" +
                               "[FirstName] [nvarchar](255) NULL," +
                               "[LastName] [nvarchar](255) NULL," +
                               "[Company] [nvarchar](255) NULL," +
                               "[Address1] [nvarchar](255) NULL," +
                               "[Address2] [nvarchar](255) NULL," +
                               "[City] [nvarchar](255) NULL," +
                               "[State] [nvarchar](255) NULL," +
                               "[Zipcode] [nvarchar](255) NULL," +
                               "[Country] [nvarchar](255) NULL," +
                               "[Telephone] [nvarchar](255) NULL," +
                               "[Fax] [nvarchar](255) NULL," +
                               "[EMail] [nvarchar](255) NULL," +
                               "[HowHeard] [nvarchar](max) NULL," +
                               "[UserLogin] [nvarchar](255) NULL," +
                               "[UserPassword] [nvarchar](255) NULL," +
                               "[FTPLogin] [nvarchar](255) NULL," +
                               "[FTPPassword] [nvarchar](255) NULL," +
                               "[SetsonServer] [int] NULL DEFAULT(0)," +
                               "[EncryptPW] [nvarchar](255) NULL," +
                               "[ServerURL] [nvarchar](255) NULL," +
                               "[FTPURL] [nvarchar](255) NULL," +
                               "[DialUp1] [nvarchar](255) NULL," +
                               "[DialUp2] [nvarchar](255) NULL," +
                               "[TempPath] [nvarchar](255) NULL," +
                               "[Avgbps] [bigint] NULL DEFAULT(0)," +
                               "[Timeout] [int] NULL DEFAULT(90)," +
                               "[ModemType] [int] NULL," +
                               "[Modem] [nvarchar](255) NULL," +
                               "[EntryName] [nvarchar](255) NULL," +
                               "[Advanced] [bit] NULL," +
                               "[FTPPort] [nvarchar](255) NULL," +
                               "[OverridePW] [nvarchar](255) NULL," +
                               "[AutoFilter] [bit] NULL," +
                               "[Autorun] [bit] NULL," +
                               "[Prefix] [nvarchar](255) NULL," +
                               "[Areacode] [nvarchar](255) NULL," +
                               "[UsePrefix] [bit] NULL," +
                               "[UseAreacode] [bit] NULL," +
                               "[Authentication] [nvarchar](255) NULL," +
                               "[Version] [nvarchar](255) NULL," +
                               "[NGVersion] [nvarchar](50) NULL," +
                               "[EncryptMethod] [int] NULL," +
                               "[PatchRefPath] [nvarchar](255) NULL) ON [PRIMARY]";


                String strSchemaSchedule = "CREATE TABLE [dbo].[Schedule](" +
                               "[ID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[SetNameID] [int] NOT NULL," +
                               "[Frequency] [int] NULL DEFAULT(1)," +
                               "[SetDate] [datetime] NULL," +
                               "[StartTime] [datetime] NULL," +
                               "[ServerTime] [datetime] NULL," +
                               "[Window] [int] NULL DEFAULT(1)," +
                               "[Every] [bit] NULL," +
                               "[First] [bit] NULL," +
                               "[Second] [bit] NULL," +
                               "[Third] [bit] NULL," +
                               "[Fourth] [bit] NULL," +
                               "[Fifth] [bit] NULL," +
                               "[Sun] [bit] NULL," +
                               "[Mon] [bit] NULL," +
                               "[Tue] [bit] NULL," +
                               "[Wed] [bit] NULL," +
                               "[Thu] [bit] NULL," +
                               "[Fri] [bit] NULL," +
                               "[Sat] [bit] NULL," +
                               "[StoreMethod] [int] NULL," +
                               "[Permanent] [bit] NULL," +
                               "[PurgeDays] [int] NULL," +
                               "[SizeLimit] [bigint] NULL," +
                               "[SetsOnServer] [int] NULL DEFAULT(3)," +
                               "[CompLevel] [int] NULL DEFAULT(6)," +
                               "[EncryptMethod] [int] NULL," +
                               "[PatchNumber] [int] NULL," +
                               "[PatchThreshold] [int] NULL DEFAULT(0)," +
                               "[BackupLocation] [nvarchar](5) NULL," +
                               "[NETReady] [nvarchar](5) NULL," +
                               "[UseTaskScheduler] [bit] NULL," +
                               "[WindowsUserName] [nvarchar](255) NULL," +
                               "[WindowsPassword] [nvarchar](255) NULL," +
                               "[SchedulerFlags] [nvarchar](5) NULL," +
                               "[FileSelection] [bigint] NULL," +
                               "[PurgeDeleted] [bigint] NULL," +
                               "[PatchMode] [bigint] NULL," +
                               "[Shutdown] [int] NULL," +
                               "[Purge] [nvarchar](20) NULL," +
                               "[ImageType] [nvarchar](20) NULL," +
                               "[Partitioning] [nvarchar](20) NULL," +
                               "[CntCTD] [varchar](1) NULL," +
                               "[ImageMode] [nvarchar](20) NULL," +
                               "[ForceFull] [nvarchar](10) NULL," +
                               "[Suspended] [nvarchar](10) NULL," +
                               "[KLVersion] [int] NULL," +
                               "[BackupWindow] [int] NULL," +
                               "[RepeatTaskevery] [nvarchar](25) NULL," +
                               "[Foradurationof] [nvarchar](25) NULL," +
                               "[StopAllrunningtasks] [nvarchar](25) NULL," +
                               "[Stoptaskifitrunslongerthan] [nvarchar](25) NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                String strSchemaScheduleDflt = "CREATE TABLE [dbo].[ScheduleDflt](" +
                               "[ID] [bigint] IDENTITY(1,1) NOT NULL," +
                               "[SetNameID] [int] NOT NULL," +
                               "[Frequency] [int] NULL DEFAULT(1)," +
                               "[SetDate] [datetime] NULL," +
                               "[StartTime] [datetime] NULL," +
                               "[ServerTime] [datetime] NULL," +
                               "[Window] [int] NULL DEFAULT(1)," +
                               "[Every] [bit] NULL," +
                               "[First] [bit] NULL," +
                               "[Second] [bit] NULL," +
                               "[Third] [bit] NULL," +
                               "[Fourth] [bit] NULL," +
                               "[Fifth] [bit] NULL," +
                               "[Sun] [bit] NULL," +
                               "[Mon] [bit] NULL," +
                               "[Tue] [bit] NULL," +
                               "[Wed] [bit] NULL," +
                               "[Thu] [bit] NULL," +
                               "[Fri] [bit] NULL," +
                               "[Sat] [bit] NULL," +
                               "[StoreMethod] [int] NULL," +
                               "[Permanent] [bit] NULL," +
                               "[PurgeDays] [int] NULL," +
                               "[SizeLimit] [bigint] NULL," +
                               "[SetsOnServer] [int] NULL DEFAULT(3)," +
                               "[CompLevel] [int] NULL DEFAULT(6)," +
                               "[EncryptMethod] [int] NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";


                // SetNames.ID is a plain int key, not IDENTITY, so the bulk copy keeps the source
                // IDs that SetNameID columns in other tables and the views refer to.
                String strSchemaSetNames = "CREATE TABLE [dbo].[SetNames](" +
                               "[ID] [int] NOT NULL," +
                               "[Name] [nvarchar](255) NOT NULL," +
                               "[BUType] [int] NULL DEFAULT(1)," +
                               "[AutoSelect] [bit] NULL," +
                               "[SQLInstance] [nvarchar](255) NULL," +
                               "[SQLUser] [nvarchar](255) NULL," +
                               "[SQLPass] [nvarchar](255) NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                String strSchemaSetNamesDflt = "CREATE TABLE [dbo].[SetNamesDflt](" +
                               "[ID] [int] NOT NULL," +
                               "[Name] [nvarchar](255) NOT NULL," +
                               "[BUType] [int] NULL DEFAULT(1)," +
                               "[AutoSelect] [bit] NULL," +
                               "PRIMARY KEY (ID)) ON [PRIMARY]";

                // No table declares a foreign key, so creation order only affects which table is
                // named when a script fails; the last entry, sQuery, is blank and is skipped by
                // the caller.
                aTables = new string[] { strSchemaBackupAudit, strSchemaBackupAuditLog, strSchemaBackupset, strSchemaBackupsetDflt, strSchemaCatalog,
                                         strSchemaHostCatalog, strSchemaLongPaths, strSchemaLongPaths256, strSchemaPatch, strSchemaPreferences,
                                         strSchemaSchedule, strSchemaScheduleDflt, strSchemaSetNames, strSchemaSetNamesDflt, sQuery};
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds the CREATE VIEW scripts into aViews. Each string holds one CREATE VIEW, which SQL
        /// Server requires to be alone in its batch, and AddToDB sends each one separately.
        /// </summary>
        private void getViewQueries()
        {
            try
            {
                // One row per SetNameID and Extension: the count of Catalog rows with a non-null
                // File, and the sums of OrigSize and PrepSize.
                String strCatalogSummaryView = "CREATE VIEW CatalogSummary AS " +
                               "SELECT Catalog.SetNameID AS SetNameID, Catalog.Extension AS Extension, Count(Catalog.[File]) AS CountOfFile, Sum(Catalog.OrigSize) AS SumOfOrigSize, Sum(Catalog.PrepSize) AS SumOfPrepSize " +
                               "FROM [Catalog] GROUP BY Catalog.SetNameID, Catalog.Extension ";

                String strFullBackupAuditView = "CREATE VIEW FullBackupAudit AS SELECT BackupAudit.*, SetNames.Name, SetNames.BUType FROM SetNames INNER JOIN BackupAudit ON SetNames.ID = BackupAudit.SetNameID";

                // Catalog summaries with no BackupAudit row for the same set and extension. The
                // RIGHT JOIN keeps every summary and the IS NULL filter leaves only the unmatched
                // ones, so Status is always NULL in this view.
                String strMismatchCatalogAuditView = "CREATE VIEW MismatchCatalogAudit AS SELECT CatalogSummary.SetNameID, CatalogSummary.Extension, CatalogSummary.CountOfFile, CatalogSummary.SumOfOrigSize, CatalogSummary.SumOfPrepSize, FullBackupAudit.Status " +
                               "FROM FullBackupAudit RIGHT JOIN CatalogSummary ON (FullBackupAudit.SetNameID = CatalogSummary.SetNameID) AND (FullBackupAudit.Extension = CatalogSummary.Extension) WHERE (((FullBackupAudit.SetNameID) Is Null)) ";

                // Narrows the mismatches to extensions found in no audit row of any set, because
                // the join matches on Extension alone.
                String strCatalogMismatchMapView = "CREATE VIEW CatalogMismatchMap AS SELECT MismatchCatalogAudit.SetNameID, MismatchCatalogAudit.Extension, MismatchCatalogAudit.CountOfFile, MismatchCatalogAudit.SumOfOrigSize, MismatchCatalogAudit.SumOfPrepSize, MismatchCatalogAudit.Status, FullBackupAudit.SetNameID AS FBA_SetNameID, FullBackupAudit.Extension AS FBA_Extension " +
                               "FROM MismatchCatalogAudit LEFT JOIN FullBackupAudit ON MismatchCatalogAudit.Extension = FullBackupAudit.Extension WHERE FullBackupAudit.Extension Is Null";

                // The opposite of CatalogMismatchMap: mismatches whose extension does appear in
                // some audit row, one output row for each such audit row.
                String strCatalogMismatchMapReversedView = "CREATE VIEW CatalogMismatchMapReversed AS SELECT MismatchCatalogAudit.SetNameID, MismatchCatalogAudit.Extension, MismatchCatalogAudit.CountOfFile, MismatchCatalogAudit.SumOfOrigSize, MismatchCatalogAudit.SumOfPrepSize, MismatchCatalogAudit.Status, FullBackupAudit.SetNameID AS FBA_SetNameID, FullBackupAudit.Extension AS FBA_Extension " +
                               "FROM MismatchCatalogAudit RIGHT JOIN FullBackupAudit ON MismatchCatalogAudit.Extension = FullBackupAudit.Extension WHERE MismatchCatalogAudit.SetNameID Is Not Null";

                // Catalog rows joined to their set name, with LongPaths attached when LongPathID
                // matches; the INNER JOIN leaves out Catalog rows whose SetNameID has no SetNames
                // row. OrigName is the long path when present, otherwise Filename, since the inner
                // IsNull then adds an empty string.
                String strFullCatalogView = "CREATE VIEW FullCatalog AS " +
                               "SELECT Catalog.ID, Catalog.DateStamp, Catalog.SetNameID, Catalog.Extension, Catalog.[File], Catalog.[Restore],Catalog.[Delete], Catalog.Status, Catalog.Attributes, Catalog.Filename, Catalog.StoreMethod, Catalog.StoreName, Catalog.LongPathID, Catalog.OrigSize, Catalog.PrepSize, Catalog.TrfResult, Catalog.PrepResult, Catalog.Patch, Catalog.FullPFolder, LongPaths.LongPath, IsNull(LongPaths.LongPath, (Catalog.[Filename] + IsNull(LongPaths.LongPath, ''))) AS OrigName, SetNames.Name AS SetName, Catalog.SubFolder, Catalog.EncryptMethod, Catalog.Plugin, Catalog.ModifiedDate, Catalog.PatchName, Catalog.DependentFolder, Catalog.BackupLocation, Catalog.LPathID " +
                               "FROM SetNames INNER JOIN (LongPaths RIGHT JOIN [Catalog] ON LongPaths.PathID = Catalog.LongPathID) ON SetNames.ID = Catalog.SetNameID ";


                // Built on FullCatalog, so it must be created after it; it joins LongPaths a
                // second time on the same LongPathID.
                String strFullcatalogBySetView = "CREATE VIEW FullCatalogBySet AS " +
                               "SELECT FullCatalog.ID, FullCatalog.DateStamp, FullCatalog.SetNameID, FullCatalog.Extension, FullCatalog.[File], FullCatalog.[Restore],FullCatalog.[Delete], FullCatalog.Status, FullCatalog.Attributes, FullCatalog.[Filename], FullCatalog.StoreMethod, FullCatalog.StoreName, FullCatalog.LongPathID, FullCatalog.OrigSize, FullCatalog.PrepSize, FullCatalog.TrfResult, FullCatalog.PrepResult, FullCatalog.Patch, FullCatalog.FullPFolder, LongPaths.LongPath, IsNull(LongPaths.LongPath, (FullCatalog.[Filename] + IsNull(LongPaths.LongPath, ''))) AS OrigName, SetNames.[Name] AS SetName, FullCatalog.SubFolder, FullCatalog.EncryptMethod, FullCatalog.Plugin, FullCatalog.ModifiedDate, FullCatalog.PatchName, FullCatalog.DependentFolder, FullCatalog.BackupLocation " +
                               "FROM SetNames INNER JOIN (LongPaths RIGHT JOIN FullCatalog ON LongPaths.PathID = FullCatalog.LongPathID) ON SetNames.ID = FullCatalog.SetNameID ";


                String strFullCatalogLatest = "CREATE VIEW FullCatalogLatest AS " +
                               "SELECT TOP 1 FullCatalog.OrigName AS OrigName, (FullCatalog.DateStamp) AS DateStamp, (FullCatalog.ID) AS ID, (FullCatalog.SetNameID) AS SetNameID, (FullCatalog.Extension) AS Extension, (FullCatalog.[File]) AS [File], (FullCatalog.[Restore]) AS [Restore],(FullCatalog.[Delete]) AS [Delete], (FullCatalog.Status) AS Status, (FullCatalog.Attributes) AS Attributes, (FullCatalog.Filename) AS Filename, (FullCatalog.StoreMethod) AS StoreMethod, (FullCatalog.StoreName) AS StoreName, (FullCatalog.LongPathID) AS LongPathID, (FullCatalog.SetName) AS SetName, (FullCatalog.SubFolder) AS SubFolder, (FullCatalog.EncryptMethod) AS EncryptMethod, (FullCatalog.Patch) AS Patch, Plugin, (FullCatalog.FullPFolder) AS FullPFolder, (FullCatalog.ModifiedDate) AS ModifiedDate, PatchName, DependentFolder, (FullCatalog.BackupLocation) AS BackupLocation, FullCatalog.LPathID " +
                               "FROM FullCatalog ORDER BY FullCatalog.DateStamp DESC ";

                // This assignment is the one placed in aViews, so FullCatalogLatest returns every
                // FullCatalog column for the single row with the latest DateStamp; TOP with ORDER
                // BY is allowed inside a view.
                strFullCatalogLatest = "CREATE VIEW FullCatalogLatest AS " +
                               "SELECT TOP 1 * " +
                               "FROM FullCatalog ORDER BY FullCatalog.DateStamp DESC ";

                String strFullCatalogLatestBySet = "CREATE VIEW FullCatalogLatestBySet AS " +
                               "SELECT TOP 1 FullCatalogBySet.OrigName AS OrigName, FullCatalogBySet.DateStamp AS DateStamp, FullCatalogBySet.ID AS ID, FullCatalogBySet.SetNameID AS SetNameID, FullCatalogBySet.Extension AS Extension, FullCatalogBySet.[File] AS [File], FullCatalogBySet.[Restore] AS [Restore],FullCatalogBySet.[Delete] AS [Delete], FullCatalogBySet.Status AS Status, FullCatalogBySet.Attributes AS Attributes, FullCatalogBySet.[Filename] AS [Filename], FullCatalogBySet.StoreMethod AS StoreMethod, FullCatalogBySet.StoreName AS StoreName, FullCatalogBySet.LongPathID AS LongPathID, FullCatalogBySet.SetName AS SetName, FullCatalogBySet.SubFolder AS SubFolder, FullCatalogBySet.EncryptMethod AS EncryptMethod " +
                               "FROM FullCatalogBySet ORDER BY FullCatalogBySet.DateStamp DESC";

                String strOrphanedCatalogMapView = "CREATE VIEW OrphanedCatalogMap AS " +
                               "SELECT MismatchCatalogAudit.SetNameID, MismatchCatalogAudit.Extension, MismatchCatalogAudit.CountOfFile, MismatchCatalogAudit.SumOfOrigSize, MismatchCatalogAudit.SumOfPrepSize, MismatchCatalogAudit.Status, FullBackupAudit.SetNameID AS NullSetID, FullBackupAudit.Extension AS NullExtension " +
                               "FROM MismatchCatalogAudit LEFT JOIN FullBackupAudit ON (MismatchCatalogAudit.SetNameID = FullBackupAudit.SetNameID) AND (MismatchCatalogAudit.Extension = FullBackupAudit.Extension) WHERE FullBackupAudit.Extension Is Null";

                // One row per OrigName holding the latest DateStamp and the highest ID, each
                // maximum taken separately, so the two values can come from different Catalog
                // rows.
                String strqryGetLatest = "CREATE VIEW qryGetLatest AS " +
                               "SELECT FullCatalog.OrigName AS OrigName, Max(FullCatalog.DateStamp) AS DateStamp, Max(FullCatalog.ID) AS ID " +
                               "FROM FullCatalog GROUP BY FullCatalog.OrigName";

                String strqryGetLatestBySet = "CREATE VIEW qryGetLatestBySet AS " +
                               "SELECT FullCatalogBySet.OrigName AS OrigName, Max(FullCatalogBySet.DateStamp) AS DateStamp, Max(FullCatalogBySet.[ID]) AS [ID] From FullCatalogBySet GROUP BY FullCatalogBySet.OrigName ";

                // CatalogSummary and FullBackupAudit come before MismatchCatalogAudit, which comes
                // before the three views built on it; FullCatalog comes before FullCatalogBySet,
                // FullCatalogLatest and qryGetLatest, and FullCatalogBySet before its two views.
                // Reordering makes a CREATE VIEW fail on a missing object.
                aViews = new string[] { strCatalogSummaryView, strFullBackupAuditView, strMismatchCatalogAuditView, strCatalogMismatchMapView,
                                        strCatalogMismatchMapReversedView, strFullCatalogView, strFullcatalogBySetView, strFullCatalogLatest,
                                        strFullCatalogLatestBySet, strOrphanedCatalogMapView, strqryGetLatest, strqryGetLatestBySet };
            }
            catch (Exception ex)
            {
            }
        }

        public void CreateTable(string TName, string ConString, string sQuery)
        {
            try
            {
                string sSafeName = (TName ?? "").Replace("]", "]]");
                string createQuery = "CREATE TABLE [dbo].['" + sSafeName + "']" +
                   "([ID] [int] IDENTITY(1,1) NOT NULL," +
                   "[DateTime] [date] NOT NULL," +
                   "[BarCode] [nvarchar](max) NOT NULL," +
                   "[ArtNumber] [nvarchar](max) NOT NULL," +
                   "[ProductName] [nvarchar](50) NOT NULL," +
                   "[Quantity] [int] NOT NULL," +
                   "[SelfPrice] [decimal](18, 2) NOT NULL," +
                   "[Price] [decimal](18, 2) NOT NULL," +
                   "[Disccount] [int] NULL," +
                   "[Comment] [nvarchar](max) NULL," +
                 "CONSTRAINT ['" + sSafeName + "'] PRIMARY KEY CLUSTERED " +
                   "([ID] ASC)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY]";

                using (SqlCommand cmd = new SqlCommand(createQuery, new SqlConnection(ConString)))
                {
                    cmd.Connection.Open();
                    cmd.ExecuteNonQuery();
                    cmd.Connection.Close();
                }
            }
            catch (Exception ex)
            { }
        }

        private bool PerformBulkCopy_Old(string sConnSource, string sDestConn)
        {
            bool bResult = false;
            string sTblName = "";
            try
            {
                string[] aTblName = {"BackupAudit", "BackupAuditLog", "Backupset", "BackupsetDflt", "Catalog",
                                          "HostCatalog", "LongPaths", "LongPaths256", "Patch", "Preferences", "Schedule", "ScheduleDflt",
                                          "SetNames", "SetNamesDflt" };
                for (int i = 0; i < aTblName.Length; i++)
                {
                    lblProgress.Text = "Copying data from " + aTblName[i].ToString() + " . . . ";
                    this.Refresh();
                    sTblName = aTblName[i].ToString();

                    using (var srcConnection = new OleDbConnection(sConnSource))
                    {
                        var commandSourceData = new OleDbCommand(@"SELECT * FROM [" + aTblName[i].ToString() + "]", srcConnection);
                        srcConnection.Open();

                        var reader = commandSourceData.ExecuteReader();

                        using (var dstConnection = new SqlConnection(sDestConn))
                        {
                            dstConnection.Open();

                            using (var bulkCopy = new SqlBulkCopy(dstConnection.ConnectionString))
                            {
                                bulkCopy.BatchSize = 500;
                                bulkCopy.DestinationTableName = aTblName[i].ToString();
                                bulkCopy.WriteToServer(reader);
                            }
                        }
                        reader.Close();
                    }
                    pbProgress.Increment(pbProgress.Minimum + 7);
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                lblError.Text = sTblName + " --> " + ex.Message.ToString();
            }
            return bResult;
        }

        /// <summary>
        /// Counts rows of sTblName in the source file and in the target database and returns text
        /// like Catalog(450000 - 450000); with the source count first, also leaving it in
        /// sRecCount. The target count has no timeout. If either count fails, the message goes into
        /// lblError, which later stops UpdateRegKeys from writing.
        /// </summary>
        private string getRecordsCount(string sConnSource, string sDestConn, String sTblName)
        {
            int iResult = 0;
            string sRes = "";
            try
            {
                using (var srcConnection = new OleDbConnection(sConnSource))
                {
                    var commandSourceData = new OleDbCommand(@"SELECT COUNT(*) FROM [" + sTblName + "]", srcConnection);
                    srcConnection.Open();

                    iResult = (int)commandSourceData.ExecuteScalar();
                }
                sRecCount = sTblName + "(" + iResult.ToString();

                using (var dstConnection = new SqlConnection(sDestConn))
                {
                    var commandSourceData = new SqlCommand(@"SELECT COUNT(*) FROM [" + sTblName + "]", dstConnection);
                    commandSourceData.CommandTimeout = 0;
                    dstConnection.Open();
                    iResult = (int)commandSourceData.ExecuteScalar();
                }
                sRecCount = sRecCount + " - " + iResult.ToString() + "); ";
            }
            catch (Exception ex)
            {
                lblError.Text = " Erro in Count - " + ex.Message.ToString();
            }
            return sRecCount;
        }

        /// <summary>
        /// Copies the fourteen named tables from the Access file to the target database one at a
        /// time, reading each into the shared DataSet and passing it to TransferData. Errors while
        /// filling or transferring are logged and the loop moves on; only an exception outside
        /// those inner handlers makes the result false, and that also raises lngExcpCount.
        /// </summary>
        private bool PerformBulkCopy(string sConnSource, string sDestConn)
        {
            bool bResult = false;
            string sTblName = "";
            int iRecKey = 0;
            string sLastID = "";
            string sSQLqry = "";
            DataSet ds = new DataSet();
            try
            {
                // An entry of "0" becomes 200000 and anything larger is capped at 200000, so
                // "500000" also gives 200000 while "1000" stays 1000; btnNext_Click has already
                // checked the text with int.TryParse.
                if (txtRowsPerBatch.Text == "0")
                    iRowsPerBatch = 200000;
                else
                    iRowsPerBatch = Convert.ToInt32(txtRowsPerBatch.Text.Trim());


                if (iRowsPerBatch > 200000)
                    iRowsPerBatch = 200000;

                // These names must match the scripts in getTableQueries, and TransferData routes
                // LongPaths and LongPaths256 by these exact spellings.
                string[] aTblName = {"BackupAudit", "BackupAuditLog", "Backupset", "BackupsetDflt", "Catalog",
                                          "HostCatalog", "LongPaths", "LongPaths256", "Patch", "Preferences", "Schedule", 
                                          "ScheduleDflt", "SetNames", "SetNamesDflt" };

                for (int i = 0; i < aTblName.Length; i++)
                {
                    lblProgress.Text = "Copying data from " + aTblName[i].ToString() + " . . . ";
                    this.Refresh();
                    sTblName = aTblName[i].ToString();

                    log.WriteLog(lblProgress.Text);
                    using (var srcConnection = new OleDbConnection(sConnSource))
                    {
                        // Only Catalog is read in pages of iRowsPerBatch rows, each page after the
                        // last ID of the one before. With 200000 per page and 450000 rows, the
                        // pages hold 200000, 200000 and 50000 rows, and the short third page ends
                        // the loop.
                        if (aTblName[i].ToString().ToUpper() == "CATALOG")
                        {
                            // At most 1000 pages are read, so with the 200000 cap at most 200
                            // million Catalog rows are copied; setting l to 1000 is how the loop
                            // is ended early.
                            for (int l = 0; l < 1000; l++)
                            {
                                // The first page has no ID filter; later pages use sLastID, the last ID
                                // of the page before.
                                if (l == 0)
                                    sSQLqry = "SELECT TOP " + iRowsPerBatch + " * FROM [CATALOG]";
                                else
                                    sSQLqry = "SELECT TOP " + iRowsPerBatch + " * FROM [CATALOG] WHERE [ID] > " + sLastID + "";

                                var commandSourceData = new OleDbCommand(sSQLqry, srcConnection);
                                srcConnection.Open();
                                OleDbDataAdapter adapter = new OleDbDataAdapter(commandSourceData);

                                try
                                {
                                    // ds is reused for every page and table and its tables are
                                    // cleared after each one, so Tables[0] is always the table
                                    // just filled.
                                    adapter.Fill(ds, sTblName);
                                    if (ds.Tables[0].Rows.Count > 0)
                                    {
                                        TransferData(ds.Tables[0], sDestConn, sTblName);

                                        // A page shorter than the batch size, or an empty page, is
                                        // the last one; otherwise the last row's ID, in the order
                                        // returned, becomes the lower bound of the next query.
                                        // When the row count is an exact multiple of the batch
                                        // size, one extra query returns no rows and ends the loop.
                                        if (ds.Tables[0].Rows.Count < iRowsPerBatch)
                                            l = 1000;
                                        else
                                            sLastID = Convert.ToString(ds.Tables[0].Rows[ds.Tables[0].Rows.Count - 1]["ID"]);
                                    }
                                    else
                                        l = 1000;
                                }
                                catch (Exception ex)
                                {
                                    // A missing source table is told apart by its OleDb error code
                                    // and logged with its own message; other errors are logged
                                    // with their text, and copying continues either way.
                                    if (((OleDbException)ex).ErrorCode == -2147217865)
                                        log.WriteLog("Table not exists (" + sTblName + ") in source database.");
                                    else
                                        log.WriteLog("Error - " + ex.Message.ToString());
                                }
                                // The connection is closed at the end of every page and reopened
                                // at the start of the next.
                                ds.Tables.Clear();
                                srcConnection.Close();
                            }
                        }
                        else
                        {
                            {
                                // Every other table is read whole in one query, however many rows
                                // it has.
                                sSQLqry = "SELECT * FROM [" + aTblName[i].ToString() + "]";
                                var commandSourceData = new OleDbCommand(sSQLqry, srcConnection);
                                srcConnection.Open();
                                OleDbDataAdapter adapter = new OleDbDataAdapter(commandSourceData);

                                try
                                {
                                    adapter.Fill(ds, sTblName);
                                    TransferData(ds.Tables[0], sDestConn, sTblName);
                                }
                                catch (Exception ex)
                                {
                                    if (((OleDbException)ex).ErrorCode == -2147217865)
                                        log.WriteLog("Table not exists (" + sTblName + ") in source database.");
                                    else
                                        log.WriteLog("Error - " + ex.Message.ToString());
                                }
                            }
                            ds.Tables.Clear();
                            srcConnection.Close();
                        }
                    }
                    // The bar advances once per table whether its copy worked or not; after six
                    // tables it sits at its maximum.
                    pbProgress.Increment(pbProgress.Minimum + 7);
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the inner handlers, such as a failure to open the Access
                // file, stops copying the remaining tables; the message is appended to lblError
                // after the table name.
                bResult = false;
                ds.Tables[0].Clear();
                lngExcpCount++;
                lblError.Text += sTblName + " --> " + ex.Message.ToString();
                log.WriteLog("Error PerformBulkCopy() - " + lblError.Text);
            }
            return bResult;
        }

        /// <summary>
        /// Writes one DataTable, a whole table or one Catalog page, into the target table of the
        /// same name. LongPaths and LongPaths256 go through row-by-row inserts that keep their
        /// source IDs; every other table goes through SqlBulkCopy. Copy errors are caught here:
        /// logged, shown in lblError and counted in lngExcpCount.
        /// </summary>
        private void TransferData(DataTable dt, string sDestConn, String sTableName)
        {
            SqlConnection connection = null;
            SqlBulkCopy bulkCopyDest = null;
            DataTable schemaTable = new DataTable();
            // The reader over dt is made before the try because both the constraint report and
            // finally use it; it reads the rows held in memory, not the source file.
            IDataReader dataReader = dt.CreateDataReader();
            try
            {
                log.WriteLog("Calling TransferData()...");
                if (rbUseSQLAuthentication.Checked == true)
                {
                    sDestConn += ";TRUSTED_CONNECTION = TRUE";
                }

                
                // LongPaths rows must keep PathID because FullCatalog joins Catalog.LongPathID to
                // it, so they go through copy_LongPaths with IDENTITY_INSERT instead of bulk copy.
                if (sTableName == "LongPaths")
                {
                    copy_LongPaths(dt, sDestConn);

                    sRecCount = getRecordsCount(sConnString_AccessDB, sConnString_SQLDB, sTableName);
                    log.WriteLog("Records count - " + sRecCount);
                } 
                else if (sTableName == "LongPaths256")
                {
                    // LongPaths256 rows keep their source LPathID values the same way, through
                    // copy_LongPaths256.
                    copy_LongPaths256(dt, sDestConn);

                    sRecCount = getRecordsCount(sConnString_AccessDB, sConnString_SQLDB, sTableName);
                    log.WriteLog("Records count - " + sRecCount);
                }
                else
                {
                    // SqlBulkCopy built from a connection string opens a connection of its own;
                    // the connection opened here supplies that string and is closed in finally.
                    // BulkCopyTimeout 0 removes the time limit, and rows go in batches of 10000,
                    // so a failure can leave batches already sent in the table.
                    connection = new SqlConnection(sDestConn);
                    connection.Open();
                    bulkCopyDest = new SqlBulkCopy(connection.ConnectionString);
                    bulkCopyDest.DestinationTableName = sTableName;
                    bulkCopyDest.BulkCopyTimeout = 0;
                    bulkCopyDest.BatchSize = 10000;

                    // Each DataTable column is mapped to the target column of the same name, so a
                    // source column with no same-named target column makes WriteToServer fail.
                    foreach (var s in dt.Columns)
                    {
                        bulkCopyDest.ColumnMappings.Add(s.ToString(), s.ToString());
                    }
					
                    bulkCopyDest.WriteToServer(dataReader);

                    // For paged Catalog copies this runs after each page and counts whole tables,
                    // so after the first of three pages the log shows a line like Catalog(450000 -
                    // 200000);
                    sRecCount = getRecordsCount(sConnString_AccessDB, sConnString_SQLDB, sTableName);
                    log.WriteLog("Records count - " + sRecCount);

                    bulkCopyDest.Close();
                }

               
            }
            catch (Exception ex)
            {
                bool constraintsFailed = false;

                // Search exception hierarchy for SqlException thrown by bulk copy, and look for Primary Key constraint failure
                Exception ex2 = ex;
                // Walks the inner-exception chain for a SqlException whose message mentions a
                // constraint; a primary-key violation, whose message names the constraint, matches
                // this test.
                while (ex2 != null && !constraintsFailed)
                {
                    if (ex2 is SqlException && ex2.Message.Contains("constraint"))
                    {
                        constraintsFailed = true;
                    }

                    ex2 = ex2.InnerException;
                }


                // We have sql constraint failures - load rows one at a time and log any failures due to constraint violation
                if (constraintsFailed)
                {
                    // The report replays the rest of dataReader one row at a time, from wherever
                    // the failed bulk copy left it, inside a transaction that is rolled back, so
                    // it inserts nothing.
                    String sRecords = GetBulkCopyFailedData(connection.ConnectionString, sTableName, dataReader);
                }

                // Every caught failure, constraint or not, counts once in lngExcpCount and
                // replaces lblError's text, so only the latest table's message stays on screen.
                lngExcpCount++;
                lblError.Text = " " + sTableName + " --> " + ex.Message.ToString();
                log.WriteLog("Error in TransferData() - " + lblError.Text);
            }
            finally
            {
                if ((connection != null) && (connection.State == System.Data.ConnectionState.Open))
                {
                    dataReader.Close();
                    connection.Close();
                }
            }
        }

        private static void s_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            sRowsCopied = e.RowsCopied.ToString();
        }

        /// <summary>
        /// Builds a text report of rows the target table rejects. Rows are read one at a time into
        /// a one-row DataTable shaped from the reader's schema, and each is sent by its own
        /// WriteToServer call; a failure appends the error and every column value, and the loop
        /// goes on. Failures outside row writing, such as a failed open, are rethrown wrapped
        /// around the original exception.
        /// </summary>
        public static string GetBulkCopyFailedData(String connectionString, String tableName, System.Data.IDataReader dataReader)
        {
            var messageBuilder = new StringBuilder("Bulk copy failures:" + Environment.NewLine);

            SqlConnection connection = null;
            SqlTransaction transaction = null;
            SqlBulkCopy bulkCopy = null;
            DataTable copyData = new DataTable();

            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
                transaction = connection.BeginTransaction();

                // The bulk copy runs inside the transaction begun above, so every row written here
                // is undone by the rollback; CheckConstraints makes the server check constraints
                // on each write.
                bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.CheckConstraints, transaction);
                bulkCopy.DestinationTableName = tableName;

                DataTable schemaTable = dataReader.GetSchemaTable();

                foreach (DataRow myField in schemaTable.Rows)
                {
                    // Column names and .NET types come from the reader's schema rows, so copyData
                    // has the same columns in the same order as the values read below.
                    copyData.Columns.Add(new DataColumn(myField["ColumnName"].ToString(), (Type)myField["DataType"]));
                }

                // Read from one row at a time, attempting to write to destination
                var values = new object[dataReader.FieldCount];
                while (dataReader.Read())
                {
                    // Clearing before each load keeps copyData at exactly one row, which is why
                    // the catch can take Rows[0] as the rejected row.
                    copyData.Rows.Clear();

                    // Read the values into a DataRow
                    dataReader.GetValues(values);
                    copyData.LoadDataRow(values, true);

                    try
                    {
                        bulkCopy.WriteToServer(copyData);
                    }
                    catch (Exception ex)
                    {
                        // On error, notate the error and log what data could not be inserted
                        DataRow badRow = copyData.Rows[0];

                        // Each rejected row adds an Error line, a Row data line, and one
                        // tab-indented line per column such as Column SetNameID - [3].
                        messageBuilder.AppendFormat("Error: {0}{1}", ex.Message, Environment.NewLine);
                        messageBuilder.AppendFormat("Row data: {0}", Environment.NewLine);

                        foreach (DataColumn dc in copyData.Columns)
                        {
                            messageBuilder.AppendFormat("\tColumn {0} - [{1}]{2}", dc.ColumnName, badRow[dc.ColumnName].ToString(), Environment.NewLine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catchall for any failures outside the writing of data rows - generally, connection failures etc. Nothing really to do with bulk copy failures.
                throw new Exception("Unable to document SqlBulkCopy errors. See inner exceptions for details.", ex);
            }
            finally // Clean up allocated resources regardless of success/failure
            {
                // The transaction is always rolled back, so the report never leaves rows behind in
                // the target table.
                if (transaction != null)
                {
                    // No commit - this was a test operation:
                    transaction.Rollback();
                }

                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }

            return messageBuilder.ToString();
        }

        static void PerformBulkCopyDifferentSchema()
        {
            var sourceAndDestinationConnStr = "Server=localhost;Database=Northwind;Trusted_Connection=true";

            using (var cn = new SqlConnection(sourceAndDestinationConnStr))
            {
                var sourceData = new SqlCommand(@"SELECT TOP 5 * FROM Products_Archive", cn);
                cn.Open();

                var reader = sourceData.ExecuteReader();

                using (var cn2 = new SqlConnection(sourceAndDestinationConnStr))
                {
                    cn2.Open();

                    using (var bulkCopy = new SqlBulkCopy(cn2.ConnectionString))
                    {
                        bulkCopy.ColumnMappings.Add("ProductID", "ProductID");
                        bulkCopy.ColumnMappings.Add("ProductName", "Name");
                        bulkCopy.ColumnMappings.Add("QuantityPerUnit", "Quantity");
                        bulkCopy.DestinationTableName = "Products_TopSelling";
                        bulkCopy.WriteToServer(reader);
                    }
                }

                reader.Close();
            }
        }

        /// <summary>
        /// Keeps only named SQL Server instances on this machine from the network enumeration and
        /// adds a ServerInstance column of the form MACHINE\INSTANCE, for example PC01\INST1.
        /// Errors inside the filtering are ignored, leaving dtSQLInstance as it was.
        /// </summary>
        private void getInstanceName()
        {
            String sServerName = System.Environment.MachineName;
            DataTable sqlSources = SqlDataSourceEnumerator.Instance.GetDataSources();

            DataTable table = new DataTable();
            // The column is added before the loop so each kept row can be given its combined name.
            sqlSources.Columns.Add(new DataColumn("ServerInstance", System.Type.GetType("System.String")));
            try
            {
                log.WriteLog("Loading getInstanceName()...");
                // Rows with no InstanceName string or with another ServerName are deleted, and the
                // index steps back after each Delete so the same position is examined again; the
                // machine-name comparison is case-sensitive.
                for (int i = 0; i < sqlSources.Rows.Count; i++)
                {
                    if ((sqlSources.Rows[i]["InstanceName"] as string) == null)
                    {
                        sqlSources.Rows[i].Delete();
                        i--;
                    }
                    else if (sServerName != sqlSources.Rows[i]["ServerName"].ToString())
                    {
                        sqlSources.Rows[i].Delete();
                        i--;
                    }
                    else
                        sqlSources.Rows[i]["ServerInstance"] = Convert.ToString(sqlSources.Rows[i]["ServerName"])
                                      + "\\" + Convert.ToString(sqlSources.Rows[i]["InstanceName"]);
                }

                // The filtered table is kept in dtSQLInstance.
                dtSQLInstance = sqlSources;
            }
            catch (Exception Ex)
            {
            }
        }

        /// <summary>
        /// Records the target database in the application's Settings key under HKLM: DBType 1, the
        /// database name, the chosen instance and the user name and password, which are empty under
        /// Windows authentication because switching to it clears both boxes. Nothing is written
        /// when lblError holds any text, and each WriteRegistry call overwrites bUpdateRegisry, so
        /// it holds the outcome of the last write.
        /// </summary>
        private void UpdateRegKeys()
        {
            try
            {
                log.WriteLog("CALLING UpdateRegKeys() . . . - " + lblError.Text);
                if (lblError.Text == "")
                {
                    WriteRegistry(Registry.LocalMachine, @"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", "DBType", "1");
                    WriteRegistry(Registry.LocalMachine, @"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", "DBName", sSQLDBName);
                    WriteRegistry(Registry.LocalMachine, @"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", "DBServer", cmbServerName.Text);
                    WriteRegistry(Registry.LocalMachine, @"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", "DBUser", txtUsername.Text);
                    WriteRegistry(Registry.LocalMachine, @"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", "DBPass", txtPassword.Text);
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Error in UpdateRegKeys() - " + ex.Message.ToString());
                bUpdateRegisry = false;
            }
        }

        /// <summary>
        /// Reads a value under HKLM\SOFTWARE\Path and, when that gives nothing, under
        /// SOFTWARE\Wow6432Node\Path, where keys of 32-bit programs appear on 64-bit Windows.
        /// Returns an empty string when neither place has the value.
        /// </summary>
        public string GetRegKeyValue(string Path, string Key)
        {
            String sRetValue = "";
            try
            {
                sRetValue = ReadRegistry(Registry.LocalMachine, @"SOFTWARE\" + Path, Key);
                if (sRetValue == "" || sRetValue == null)
                    sRetValue = ReadRegistry(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\" + Path, Key);
            }
            catch (Exception ex)
            {
                sRetValue = "";
            }
            return sRetValue;
        }

        /// <summary>
        /// Opens the subkey read-only and returns its value as text. A missing subkey leaves
        /// objParent null and the resulting exception is caught, and a missing value converts to an
        /// empty string, so both cases return "".
        /// </summary>
        public static String ReadRegistry(RegistryKey node, string nodepath, string keyname)
        {
            string sRetval = "";
            try
            {
                RegistryKey objParent = node.OpenSubKey(nodepath);
                sRetval = Convert.ToString(objParent.GetValue(keyname));
            }
            catch
            {
                sRetval = "";
            }
            return sRetval;
        }

        /// <summary>
        /// Runs five administrative statements, each on its own connection from the master
        /// connection string and each in its own try, so any one can fail, with its error logged,
        /// without stopping the rest. They set the target database to simple recovery, turn off
        /// auto-close, set the remote query timeout option to 0, and add the local SYSTEM account
        /// and the current Windows account to the sysadmin role.
        /// </summary>
        private void UpdatingSQLPrepCommands(string strMasterConstring, string strRBBACKUPConString)
        {
            string strUpdateCommand = "";
            string sWindowsName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            try
            {
                // Database options are changed from master; USE [MASTER] also switches the session
                // there when the connection string names another database.
                strUpdateCommand = "USE [MASTER];ALTER DATABASE [RBBACKUP] SET RECOVERY SIMPLE;";

                try
                {
                    SqlConnection conn = new SqlConnection(strMasterConstring);
                    SqlCommand sqlComm = new SqlCommand(strUpdateCommand, conn);
                    log.WriteLog("UpdatingSQLPrepCommands()-1 Query: " + strUpdateCommand.ToString());
                    conn.Open();
                    sqlComm.ExecuteNonQuery();
                    sqlComm.Dispose();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    log.WriteLog("Error in UpdatingSQLPrepCommands()-1: " + ex.Message.ToString());
                }

            }
            catch (Exception ex)
            {
            }

            try
            {
                strUpdateCommand = "USE [MASTER];ALTER DATABASE [RBBACKUP] SET AUTO_CLOSE OFF;";

                try
                {
                    SqlConnection conn = new SqlConnection(strMasterConstring);
                    SqlCommand sqlComm = new SqlCommand(strUpdateCommand, conn);
                    log.WriteLog("UpdatingSQLPrepCommands()-2 Query: " + strUpdateCommand.ToString());
                    conn.Open();
                    sqlComm.ExecuteNonQuery();
                    sqlComm.Dispose();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    log.WriteLog("Error in UpdatingSQLPrepCommands()-2: " + ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
            }


            try
            {
                // Despite USE [RBBACKUP], sp_configure changes a server-wide option; a value of 0
                // removes the time limit on remote queries.
                strUpdateCommand = "USE [RBBACKUP];EXEC sp_configure 'remote query timeout', 0;";

                try
                {
                    SqlConnection conn = new SqlConnection(strMasterConstring);
                    SqlCommand sqlComm = new SqlCommand(strUpdateCommand, conn);
                    log.WriteLog("UpdatingSQLPrepCommands()-3 Query: " + strUpdateCommand.ToString());
                    conn.Open();
                    sqlComm.ExecuteNonQuery();
                    sqlComm.Dispose();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    log.WriteLog("Error in UpdatingSQLPrepCommands()-3: " + ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                // The double backslash in the C# literal becomes a single backslash in SQL, giving
                // the SYSTEM account server-wide sysadmin rights.
                strUpdateCommand = "USE [MASTER];EXEC sp_addsrvrolemember 'NT Authority\\SYSTEM', 'sysadmin';";

                try
                {
                    SqlConnection conn = new SqlConnection(strMasterConstring);
                    SqlCommand sqlComm = new SqlCommand(strUpdateCommand, conn);
                    log.WriteLog("UpdatingSQLPrepCommands()-4 Query: " + strUpdateCommand.ToString());
                    conn.Open();
                    sqlComm.ExecuteNonQuery();
                    sqlComm.Dispose();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    log.WriteLog("Error in UpdatingSQLPrepCommands()-4: " + ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
            }

            if (!string.IsNullOrEmpty(sWindowsName))
            {
                try
                {
                    // The account name is passed as a parameter, so a name containing quotes needs
                    // no escaping.
                    strUpdateCommand = "USE [MASTER];EXEC sp_addsrvrolemember @WindowsName, 'sysadmin';";

                    try
                    {
                        SqlConnection conn = new SqlConnection(strMasterConstring);
                        SqlCommand sqlComm = new SqlCommand(strUpdateCommand, conn);
                        sqlComm.Parameters.AddWithValue("@WindowsName", sWindowsName);
                        log.WriteLog("UpdatingSQLPrepCommands()-5 Query: " + strUpdateCommand.ToString() + " (" + sWindowsName + ")");
                        conn.Open();
                        sqlComm.ExecuteNonQuery();
                        sqlComm.Dispose();
                        conn.Close();
                    }
                    catch (Exception ex)
                    {
                        log.WriteLog("Error in UpdatingSQLPrepCommands()-5: " + ex.Message.ToString());
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Opens the subkey for writing and sets a string value. The outcome goes only to
        /// bUpdateRegisry; a missing key or denied access throws, which is logged and sets the flag
        /// to false.
        /// </summary>
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname, string nodevalue)
        {
            try
            {
                RegistryKey objParent = node.OpenSubKey(nodepath, true);
                objParent.SetValue(keyname, nodevalue);
                bUpdateRegisry = true;
            }
            catch (Exception ex)
            {
                log.WriteLog("Error in WriteRegistry() - " + ex.Message.ToString());
                bUpdateRegisry = false;
            }
        }


        /// <summary>
        /// Adds a nonclustered index on Catalog over SetNameID, Filename, StoreName and Extension
        /// after the data is loaded, so the load itself does not maintain it. With DROP_EXISTING =
        /// OFF the statement fails if the index already exists, and that error is only logged.
        /// </summary>
        private void UpdatingIndex(string constr)
        {
            string strQueryString = "CREATE NONCLUSTERED INDEX [IDX_Catalog_Filename_Storename_Ext_SetID] " +
                           "ON [dbo].[Catalog] ( [SetNameID] ASC, [Filename] ASC, [StoreName] ASC, [Extension] ASC )" +
                           "WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]";

            try
            {
                SqlConnection tblConnection = new SqlConnection(constr);
                SqlCommand cmdTbl = new SqlCommand(strQueryString, tblConnection);
                log.WriteLog("UpdatingIndex() Query :" + strQueryString.ToString());
                tblConnection.Open();
                // CommandTimeout 0 lets the index build run as long as it needs on a large
                // Catalog.
                cmdTbl.CommandTimeout = 0;
                cmdTbl.ExecuteNonQuery();
                cmdTbl.Dispose();
                tblConnection.Close();
            }
            catch (Exception ex)
            {
                log.WriteLog("Error in UpdatingIndex() : " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Adds a trailing backslash when missing: C:\App becomes C:\App\, and C:\App\ comes back
        /// unchanged. A null argument throws.
        /// </summary>
        public static string AppendBS(string s)
        {
            if (!(s.EndsWith("\\")))
            {
                s += "\\";
            }
            return s;
        }

        /// <summary>
        /// Sets FileIndex to the zero-based position of the last backslash in Filename, for rows
        /// without an LPathID whose FileIndex is still NULL or 0. For C:\dir\file.txt the reversed
        /// text has its first backslash at 9; SUBSTRING from 0 with length 9 returns 8 characters,
        /// txt.elif, reversed to file.txt; CHARINDEX finds it at 8, and 8 - 2 = 6, the index of the
        /// last backslash.
        /// </summary>
        private void UpdatingFileIndex(string strConnString)
        {
            String strSQLQernyForIRecords = "UPDATE [Catalog] SET FileIndex = (CHARINDEX(REVERSE(SUBSTRING(REVERSE([Filename]),0,CHARINDEX('\\',REVERSE([Filename])))), [Filename]) - 2)" +
                                                "  WHERE (LPathID IS NULL OR LPathID = 0) AND [FileName] IS NOT NULL AND (FileIndex IS NULL OR FileIndex = 0)";

            try
            {
                SqlConnection tblConnection = new SqlConnection(strConnString);
                SqlCommand cmdTbl = new SqlCommand(strSQLQernyForIRecords, tblConnection);
                log.WriteLog("UpdatingFileIndex() Query :" + strSQLQernyForIRecords.ToString());
                tblConnection.Open();
                cmdTbl.CommandTimeout = 0;
                cmdTbl.ExecuteNonQuery();
                cmdTbl.Dispose();
                tblConnection.Close();
            }
            catch (Exception ex)
            {
                log.WriteLog("Error in UpdatingFileIndex() : " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Fills the instance list from rbInstances.Instances.GetInstances and selects the first
        /// entry, which gives cmbServerName text for the next click of Next. An empty result leaves
        /// the list empty, so the next click loads it again; a null result or any other error is
        /// logged.
        /// </summary>
        public void LoadInstances()
        {
            string[] sInstances = new string[50];

            try
            {
                cmbServerName.Items.Clear();

                rbInstances.Instances oInstances = new rbInstances.Instances();
                sInstances = oInstances.GetInstances();

                if (sInstances.Length > 0)
                {
                    foreach (string sInst in sInstances)
                    {
                        cmbServerName.Items.Add(sInst);
                    }
                    cmbServerName.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Error in LoadInstances() - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Runs one UPDATE against the Access file and returns the number of rows changed, or 0
        /// when opening or updating fails. The connection is closed only if it was opened and is
        /// disposed either way.
        /// </summary>
        public int UpdateOLDDateInCatalog(string strConnectionString)
        {
            int iFinalCount = 0;
            bool bSQLConnOpen;

            try
            {
                bSQLConnOpen = false;
                //Create Access Connection to Access DB
                OleDbConnection adoCatalogConnection = new OleDbConnection();
                OleDbCommand adoCatalogCommand = new OleDbCommand();

                try
                {
                    adoCatalogConnection.ConnectionString = strConnectionString;
                    adoCatalogConnection.Open();
                    bSQLConnOpen = true;

                    // Jet date literals go between # signs in month/day/year order. Rows with a
                    // ModifiedDate before 1 January 1900 get 1 January 1900 at 11:59 AM, and NULL
                    // dates fail the comparison and stay NULL.
                    string strCommand = "Update [Catalog] set [Catalog].[ModifiedDate]=#01/01/1900 11:59:00 AM# Where [Catalog].[ModifiedDate]<#01/01/1900#";
                    log.WriteLog("UpdateOLDDateInCatalog() Query :" + strCommand.ToString());
                    adoCatalogCommand.CommandText = strCommand;
                    adoCatalogCommand.Connection = adoCatalogConnection;
                    adoCatalogCommand.CommandTimeout = 0;
                    adoCatalogCommand.CommandType = CommandType.Text;
                    iFinalCount = adoCatalogCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    iFinalCount = 0;
                }
                finally
                {
                    adoCatalogCommand.Dispose();
                    if (bSQLConnOpen) adoCatalogConnection.Close();
                    adoCatalogConnection.Dispose();
                }
            }
            catch (Exception ex)
            {
                iFinalCount = 0;
            }
            return iFinalCount;
        }

        /// <summary>
        /// Inserts each LongPaths row with its own PathID by switching IDENTITY_INSERT on and off
        /// inside the same command, since that setting holds only for the session that set it. Each
        /// row opens a new connection; a failing insert is logged, counted in lngExcpCount and
        /// skipped, so the remaining rows still go in. A PathID that cannot be converted reaches
        /// the outer catch and ends the loop.
        /// </summary>
        private void copy_LongPaths(DataTable dt, string sConn)
        {
            String strQuery = string.Empty;
            try
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    strQuery = string.Empty;

                    strQuery = "SET IDENTITY_INSERT dbo.LongPaths ON; " +
                                 " INSERT INTO LongPaths (PathID, LongPath) " +
                                 " VALUES (@PathID, @LongPath); " +
                                 " SET IDENTITY_INSERT dbo.LongPaths OFF; ";
                    int iPathID = Convert.ToInt32(dt.Rows[i]["PathID"]);
                    string sLongPath = dt.Rows[i]["LongPath"].ToString();

                    try
                    {
                        using (SqlConnection conn = new SqlConnection(sConn))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(strQuery, conn);
                            // Values go in as parameters, so path text containing quotes needs no
                            // escaping.
                            comm.Parameters.AddWithValue("@PathID", iPathID);
                            comm.Parameters.AddWithValue("@LongPath", sLongPath);
                            comm.CommandTimeout = 0;
                            comm.ExecuteNonQuery();
                            conn.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WriteLog("Excp(copy_LongPaths) - " + ex.Message.ToString() + "; Query - " + strQuery);
                        lngExcpCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(copy_LongPaths) - " + ex.Message.ToString());
                lngExcpCount++;
            }
        }

        /// <summary>
        /// Same pattern as copy_LongPaths for the seven LongPaths256 columns, keeping the source
        /// LPathID through IDENTITY_INSERT and logging and counting each failed insert.
        /// </summary>
        private void copy_LongPaths256(DataTable dt, string sConn)
        {
            String strQuery = string.Empty;
            try
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    strQuery = string.Empty;

                    strQuery = "SET IDENTITY_INSERT dbo.LongPaths256 ON; " +
                                " INSERT INTO LongPaths256 (LPathID, SourceFolder, SourceFile, DestFolder, DestFile, SetNameID, Extension) " +
                                " VALUES (@LPathID, @SourceFolder, @SourceFile, @DestFolder, @DestFile, @SetNameID, @Extension); " +
                                " SET IDENTITY_INSERT dbo.LongPaths256 OFF; ";
                    // Text columns that are NULL become empty strings because DBNull.ToString()
                    // returns "", while a NULL LPathID or SetNameID makes Convert.ToInt32 throw,
                    // which the outer catch logs and which ends the loop.
                    int iLPathID = Convert.ToInt32(dt.Rows[i]["LPathID"]);
                    string sSourceFolder = dt.Rows[i]["SourceFolder"].ToString();
                    string sSourceFile = dt.Rows[i]["SourceFile"].ToString();
                    string sDestFolder = dt.Rows[i]["DestFolder"].ToString();
                    string sDestFile = dt.Rows[i]["DestFile"].ToString();
                    int iSetNameID = Convert.ToInt32(dt.Rows[i]["SetNameID"]);
                    string sExtension = dt.Rows[i]["Extension"].ToString();

                    try
                    {
                        using (SqlConnection conn = new SqlConnection(sConn))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(strQuery, conn);
                            comm.Parameters.AddWithValue("@LPathID", iLPathID);
                            comm.Parameters.AddWithValue("@SourceFolder", sSourceFolder);
                            comm.Parameters.AddWithValue("@SourceFile", sSourceFile);
                            comm.Parameters.AddWithValue("@DestFolder", sDestFolder);
                            comm.Parameters.AddWithValue("@DestFile", sDestFile);
                            comm.Parameters.AddWithValue("@SetNameID", iSetNameID);
                            comm.Parameters.AddWithValue("@Extension", sExtension);
                            comm.ExecuteNonQuery();
                            conn.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The logged query holds only parameter names, not the row's values.
                        log.WriteLog("Excp(copy_LongPaths256) - " + ex.Message.ToString() + "; Query - " + strQuery);
                        lngExcpCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(copy_LongPaths256) - " + ex.Message.ToString());
                lngExcpCount++;
            }
        }

        private void lblError_Click(object sender, EventArgs e)
        {
        }
    }
}
