namespace DBConvert
{
    partial class frmDBConvert
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gbDBConvert = new System.Windows.Forms.GroupBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblDataSource = new System.Windows.Forms.Label();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.pnlDestination = new System.Windows.Forms.Panel();
            this.txtRowsPerBatch = new System.Windows.Forms.TextBox();
            this.lblRowsPerBatch = new System.Windows.Forms.Label();
            this.cmbServerName = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.rbUseSQLAuthentication = new System.Windows.Forms.RadioButton();
            this.rbUseWindowsAuthentication = new System.Windows.Forms.RadioButton();
            this.lblServer = new System.Windows.Forms.Label();
            this.pnlSource = new System.Windows.Forms.Panel();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.lblData = new System.Windows.Forms.Label();
            this.txtFilename = new System.Windows.Forms.TextBox();
            this.lblFileName = new System.Windows.Forms.Label();
            this.txtDataFilePath = new System.Windows.Forms.TextBox();
            this.lblDataFilePath = new System.Windows.Forms.Label();
            this.lblHeading = new System.Windows.Forms.Label();
            this.lblSubHeading = new System.Windows.Forms.Label();
            this.pnlProgress = new System.Windows.Forms.Panel();
            this.lblConversionProgress = new System.Windows.Forms.Label();
            this.btnFinish = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.pbProgress = new System.Windows.Forms.ProgressBar();
            this.lblError = new System.Windows.Forms.Label();
            this.gbDBConvert.SuspendLayout();
            this.pnlDestination.SuspendLayout();
            this.pnlSource.SuspendLayout();
            this.pnlProgress.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbDBConvert
            // 
            this.gbDBConvert.BackColor = System.Drawing.SystemColors.Control;
            this.gbDBConvert.Controls.Add(this.btnCancel);
            this.gbDBConvert.Controls.Add(this.lblDataSource);
            this.gbDBConvert.Controls.Add(this.btnBack);
            this.gbDBConvert.Controls.Add(this.btnNext);
            this.gbDBConvert.Controls.Add(this.pnlDestination);
            this.gbDBConvert.Controls.Add(this.pnlSource);
            this.gbDBConvert.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.gbDBConvert.Location = new System.Drawing.Point(20, 52);
            this.gbDBConvert.Name = "gbDBConvert";
            this.gbDBConvert.Size = new System.Drawing.Size(449, 270);
            this.gbDBConvert.TabIndex = 0;
            this.gbDBConvert.TabStop = false;
            this.gbDBConvert.UseCompatibleTextRendering = true;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.SystemColors.Control;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.Location = new System.Drawing.Point(350, 236);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblDataSource
            // 
            this.lblDataSource.AutoSize = true;
            this.lblDataSource.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDataSource.Location = new System.Drawing.Point(119, 14);
            this.lblDataSource.Name = "lblDataSource";
            this.lblDataSource.Size = new System.Drawing.Size(128, 13);
            this.lblDataSource.TabIndex = 1;
            this.lblDataSource.Text = "Microsoft SQL Server";
            // 
            // btnBack
            // 
            this.btnBack.BackColor = System.Drawing.SystemColors.Control;
            this.btnBack.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnBack.Location = new System.Drawing.Point(188, 236);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(75, 23);
            this.btnBack.TabIndex = 4;
            this.btnBack.Text = "<< Back";
            this.btnBack.UseVisualStyleBackColor = false;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnNext
            // 
            this.btnNext.BackColor = System.Drawing.SystemColors.Control;
            this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnNext.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnNext.Location = new System.Drawing.Point(269, 236);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 3;
            this.btnNext.Text = "Next >>";
            this.btnNext.UseVisualStyleBackColor = false;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // pnlDestination
            // 
            this.pnlDestination.Controls.Add(this.txtRowsPerBatch);
            this.pnlDestination.Controls.Add(this.lblRowsPerBatch);
            this.pnlDestination.Controls.Add(this.cmbServerName);
            this.pnlDestination.Controls.Add(this.label2);
            this.pnlDestination.Controls.Add(this.txtDatabase);
            this.pnlDestination.Controls.Add(this.lblDatabase);
            this.pnlDestination.Controls.Add(this.txtPassword);
            this.pnlDestination.Controls.Add(this.lblPassword);
            this.pnlDestination.Controls.Add(this.txtUsername);
            this.pnlDestination.Controls.Add(this.lblUsername);
            this.pnlDestination.Controls.Add(this.rbUseSQLAuthentication);
            this.pnlDestination.Controls.Add(this.rbUseWindowsAuthentication);
            this.pnlDestination.Controls.Add(this.lblServer);
            this.pnlDestination.Location = new System.Drawing.Point(10, 29);
            this.pnlDestination.Name = "pnlDestination";
            this.pnlDestination.Size = new System.Drawing.Size(429, 202);
            this.pnlDestination.TabIndex = 0;
            // 
            // txtRowsPerBatch
            // 
            this.txtRowsPerBatch.Enabled = false;
            this.txtRowsPerBatch.Location = new System.Drawing.Point(112, 145);
            this.txtRowsPerBatch.Name = "txtRowsPerBatch";
            this.txtRowsPerBatch.Size = new System.Drawing.Size(271, 20);
            this.txtRowsPerBatch.TabIndex = 15;
            // 
            // lblRowsPerBatch
            // 
            this.lblRowsPerBatch.AutoSize = true;
            this.lblRowsPerBatch.Location = new System.Drawing.Point(33, 148);
            this.lblRowsPerBatch.Name = "lblRowsPerBatch";
            this.lblRowsPerBatch.Size = new System.Drawing.Size(73, 13);
            this.lblRowsPerBatch.TabIndex = 14;
            this.lblRowsPerBatch.Text = "Rows/Batch :";
            // 
            // cmbServerName
            // 
            this.cmbServerName.FormattingEnabled = true;
            this.cmbServerName.Location = new System.Drawing.Point(112, 13);
            this.cmbServerName.Name = "cmbServerName";
            this.cmbServerName.Size = new System.Drawing.Size(271, 21);
            this.cmbServerName.TabIndex = 13;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 13);
            this.label2.TabIndex = 12;
            this.label2.Visible = false;
            // 
            // txtDatabase
            // 
            this.txtDatabase.Enabled = false;
            this.txtDatabase.Location = new System.Drawing.Point(112, 119);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(271, 20);
            this.txtDatabase.TabIndex = 9;
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Location = new System.Drawing.Point(47, 122);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(59, 13);
            this.lblDatabase.TabIndex = 8;
            this.lblDatabase.Text = "Database :";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(112, 90);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(271, 20);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(47, 93);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(59, 13);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "Password :";
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(112, 63);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(271, 20);
            this.txtUsername.TabIndex = 5;
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(45, 66);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(61, 13);
            this.lblUsername.TabIndex = 4;
            this.lblUsername.Text = "Username :";
            // 
            // rbUseSQLAuthentication
            // 
            this.rbUseSQLAuthentication.AutoSize = true;
            this.rbUseSQLAuthentication.Location = new System.Drawing.Point(266, 40);
            this.rbUseSQLAuthentication.Name = "rbUseSQLAuthentication";
            this.rbUseSQLAuthentication.Size = new System.Drawing.Size(117, 17);
            this.rbUseSQLAuthentication.TabIndex = 2;
            this.rbUseSQLAuthentication.TabStop = true;
            this.rbUseSQLAuthentication.Text = "SQL Authentication";
            this.rbUseSQLAuthentication.UseVisualStyleBackColor = true;
            this.rbUseSQLAuthentication.CheckedChanged += new System.EventHandler(this.rbUseSQLAuthentication_CheckedChanged);
            // 
            // rbUseWindowsAuthentication
            // 
            this.rbUseWindowsAuthentication.AutoSize = true;
            this.rbUseWindowsAuthentication.Checked = true;
            this.rbUseWindowsAuthentication.Location = new System.Drawing.Point(112, 40);
            this.rbUseWindowsAuthentication.Name = "rbUseWindowsAuthentication";
            this.rbUseWindowsAuthentication.Size = new System.Drawing.Size(140, 17);
            this.rbUseWindowsAuthentication.TabIndex = 1;
            this.rbUseWindowsAuthentication.TabStop = true;
            this.rbUseWindowsAuthentication.Text = "Windows Authentication";
            this.rbUseWindowsAuthentication.UseVisualStyleBackColor = true;
            this.rbUseWindowsAuthentication.CheckedChanged += new System.EventHandler(this.rbUseWindowsAuthentication_CheckedChanged);
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(28, 13);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(78, 13);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "SQL Instance :";
            // 
            // pnlSource
            // 
            this.pnlSource.Controls.Add(this.btnBrowse);
            this.pnlSource.Controls.Add(this.lblData);
            this.pnlSource.Controls.Add(this.txtFilename);
            this.pnlSource.Controls.Add(this.lblFileName);
            this.pnlSource.Location = new System.Drawing.Point(10, 29);
            this.pnlSource.Name = "pnlSource";
            this.pnlSource.Size = new System.Drawing.Size(429, 202);
            this.pnlSource.TabIndex = 2;
            // 
            // btnBrowse
            // 
            this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnBrowse.Location = new System.Drawing.Point(338, 106);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 13;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // lblData
            // 
            this.lblData.AutoSize = true;
            this.lblData.Location = new System.Drawing.Point(8, 8);
            this.lblData.Name = "lblData";
            this.lblData.Size = new System.Drawing.Size(278, 13);
            this.lblData.TabIndex = 12;
            this.lblData.Text = "To connect, Select a source, Microsoft Access Database";
            this.lblData.Visible = false;
            // 
            // txtFilename
            // 
            this.txtFilename.Location = new System.Drawing.Point(83, 78);
            this.txtFilename.Name = "txtFilename";
            this.txtFilename.Size = new System.Drawing.Size(330, 20);
            this.txtFilename.TabIndex = 3;
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Location = new System.Drawing.Point(25, 81);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(58, 13);
            this.lblFileName.TabIndex = 0;
            this.lblFileName.Text = "File name :";
            // 
            // txtDataFilePath
            // 
            this.txtDataFilePath.Location = new System.Drawing.Point(348, 3);
            this.txtDataFilePath.Name = "txtDataFilePath";
            this.txtDataFilePath.Size = new System.Drawing.Size(111, 20);
            this.txtDataFilePath.TabIndex = 11;
            this.txtDataFilePath.Visible = false;
            // 
            // lblDataFilePath
            // 
            this.lblDataFilePath.AutoSize = true;
            this.lblDataFilePath.Location = new System.Drawing.Point(265, 6);
            this.lblDataFilePath.Name = "lblDataFilePath";
            this.lblDataFilePath.Size = new System.Drawing.Size(77, 13);
            this.lblDataFilePath.TabIndex = 10;
            this.lblDataFilePath.Text = "DataFile Path :";
            this.lblDataFilePath.Visible = false;
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHeading.Location = new System.Drawing.Point(12, 9);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new System.Drawing.Size(229, 13);
            this.lblHeading.TabIndex = 1;
            this.lblHeading.Text = "MS SQL Server Connection Parameters";
            // 
            // lblSubHeading
            // 
            this.lblSubHeading.AutoSize = true;
            this.lblSubHeading.Location = new System.Drawing.Point(16, 31);
            this.lblSubHeading.Name = "lblSubHeading";
            this.lblSubHeading.Size = new System.Drawing.Size(211, 13);
            this.lblSubHeading.TabIndex = 2;
            this.lblSubHeading.Text = "To where do you want to copy the data to?";
            this.lblSubHeading.Visible = false;
            // 
            // pnlProgress
            // 
            this.pnlProgress.Controls.Add(this.lblConversionProgress);
            this.pnlProgress.Controls.Add(this.btnFinish);
            this.pnlProgress.Controls.Add(this.lblProgress);
            this.pnlProgress.Controls.Add(this.pbProgress);
            this.pnlProgress.Location = new System.Drawing.Point(15, 29);
            this.pnlProgress.Name = "pnlProgress";
            this.pnlProgress.Size = new System.Drawing.Size(456, 300);
            this.pnlProgress.TabIndex = 6;
            // 
            // lblConversionProgress
            // 
            this.lblConversionProgress.AutoSize = true;
            this.lblConversionProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblConversionProgress.Location = new System.Drawing.Point(161, 73);
            this.lblConversionProgress.Name = "lblConversionProgress";
            this.lblConversionProgress.Size = new System.Drawing.Size(160, 13);
            this.lblConversionProgress.TabIndex = 3;
            this.lblConversionProgress.Text = "Conversion in progress . . .";
            // 
            // btnFinish
            // 
            this.btnFinish.Enabled = false;
            this.btnFinish.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnFinish.Location = new System.Drawing.Point(353, 259);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Size = new System.Drawing.Size(75, 23);
            this.btnFinish.TabIndex = 2;
            this.btnFinish.Text = "Finish";
            this.btnFinish.UseVisualStyleBackColor = true;
            this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.Location = new System.Drawing.Point(21, 116);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(414, 13);
            this.lblProgress.TabIndex = 1;
            this.lblProgress.Text = "Conversion in progress  . . .";
            // 
            // pbProgress
            // 
            this.pbProgress.Location = new System.Drawing.Point(24, 144);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(411, 23);
            this.pbProgress.TabIndex = 0;
            // 
            // lblError
            // 
            this.lblError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(20, 332);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(448, 47);
            this.lblError.TabIndex = 7;
            this.lblError.Text = "label1";
            this.lblError.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblError.Click += new System.EventHandler(this.lblError_Click);
            // 
            // frmDBConvert
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 382);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.txtDataFilePath);
            this.Controls.Add(this.lblDataFilePath);
            this.Controls.Add(this.lblSubHeading);
            this.Controls.Add(this.lblHeading);
            this.Controls.Add(this.gbDBConvert);
            this.Controls.Add(this.pnlProgress);
            this.Name = "frmDBConvert";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RBackup Database Conversion Wizard";
            this.Load += new System.EventHandler(this.frmDBConvert_Load);
            this.gbDBConvert.ResumeLayout(false);
            this.gbDBConvert.PerformLayout();
            this.pnlDestination.ResumeLayout(false);
            this.pnlDestination.PerformLayout();
            this.pnlSource.ResumeLayout(false);
            this.pnlSource.PerformLayout();
            this.pnlProgress.ResumeLayout(false);
            this.pnlProgress.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.GroupBox gbDBConvert;
        private System.Windows.Forms.Panel pnlDestination;
        private System.Windows.Forms.RadioButton rbUseSQLAuthentication;
        private System.Windows.Forms.RadioButton rbUseWindowsAuthentication;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox txtDataFilePath;
        private System.Windows.Forms.Label lblDataFilePath;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Label lblHeading;
        private System.Windows.Forms.Label lblSubHeading;
        private System.Windows.Forms.Label lblDataSource;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Panel pnlSource;
        private System.Windows.Forms.Label lblData;
        private System.Windows.Forms.TextBox txtFilename;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Panel pnlProgress;
        private System.Windows.Forms.ProgressBar pbProgress;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.ComboBox cmbServerName;
        private System.Windows.Forms.Button btnFinish;
        private System.Windows.Forms.Label lblConversionProgress;
        private System.Windows.Forms.TextBox txtRowsPerBatch;
        private System.Windows.Forms.Label lblRowsPerBatch;
    }
}
