namespace GarleVik
{
    partial class RestoreAll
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RestoreAll));
            this.pnlbuttons = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnChangeLocation = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.cmbBkupLocation = new System.Windows.Forms.ComboBox();
            this.tooltipLocation = new System.Windows.Forms.ToolTip(this.components);
            this.fldrRestore = new System.Windows.Forms.FolderBrowserDialog();
            this.lblBcakupLoc = new System.Windows.Forms.Label();
            this.lblHaveadisklocation = new System.Windows.Forms.Label();
            this.lineL = new Microsoft.VisualBasic.PowerPacks.LineShape();
            this.lblDtTo = new System.Windows.Forms.Label();
            this.lineR = new Microsoft.VisualBasic.PowerPacks.LineShape();
            this.dtpTo = new System.Windows.Forms.DateTimePicker();
            this.lineB = new Microsoft.VisualBasic.PowerPacks.LineShape();
            this.lblWarning = new System.Windows.Forms.Label();
            this.lblHaveADiskLoc = new System.Windows.Forms.Label();
            this.lblRestoreLocation = new System.Windows.Forms.Label();
            this.lblDtFrom = new System.Windows.Forms.Label();
            this.lblHeader = new System.Windows.Forms.Label();
            this.shapeContainer2 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer();
            this.dtpFrom = new System.Windows.Forms.DateTimePicker();
            this.lnklabelMinimize = new System.Windows.Forms.LinkLabel();
            this.lnklabelClose = new System.Windows.Forms.LinkLabel();
            this.shapeContainer3 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer();
            this.pnlControls = new System.Windows.Forms.Panel();
            this.pnltopPanel = new System.Windows.Forms.Panel();
            this.lbtnClose = new System.Windows.Forms.LinkLabel();
            this.lbtnMinimize = new System.Windows.Forms.LinkLabel();
            this.lblDate = new System.Windows.Forms.Label();
            this.lblrestoreloc = new System.Windows.Forms.Label();
            this.lblAssignRedirectLocation = new System.Windows.Forms.Label();
            this.cmbBackupset = new System.Windows.Forms.ComboBox();
            this.cmbDate = new System.Windows.Forms.ComboBox();
            this.lblbackupset = new System.Windows.Forms.Label();
            this.pnlbuttons.SuspendLayout();
            this.pnltopPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlbuttons
            // 
            this.pnlbuttons.Controls.Add(this.btnCancel);
            this.pnlbuttons.Controls.Add(this.btnChangeLocation);
            this.pnlbuttons.Controls.Add(this.btnNext);
            this.pnlbuttons.Location = new System.Drawing.Point(7, 264);
            this.pnlbuttons.Name = "pnlbuttons";
            this.pnlbuttons.Size = new System.Drawing.Size(387, 41);
            this.pnlbuttons.TabIndex = 72;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.White;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.ForeColor = System.Drawing.Color.FromArgb(0, 148, 255);
            this.btnCancel.Location = new System.Drawing.Point(280, 8);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(78, 24);
            this.btnCancel.TabIndex = 23;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.btnCancel.MouseEnter += new System.EventHandler(this.btnCancel_MouseEnter);
            this.btnCancel.MouseLeave += new System.EventHandler(this.btnCancel_MouseLeave);
            // 
            // btnChangeLocation
            // 
            this.btnChangeLocation.BackColor = System.Drawing.Color.White;
            this.btnChangeLocation.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnChangeLocation.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnChangeLocation.ForeColor = System.Drawing.Color.FromArgb(0, 148, 255);
            this.btnChangeLocation.Location = new System.Drawing.Point(10, 8);
            this.btnChangeLocation.Name = "btnChangeLocation";
            this.btnChangeLocation.Size = new System.Drawing.Size(173, 24);
            this.btnChangeLocation.TabIndex = 41;
            this.btnChangeLocation.Text = "Change Location";
            this.btnChangeLocation.UseVisualStyleBackColor = false;
            this.btnChangeLocation.Click += new System.EventHandler(this.btnChangeLocation_Click);
            this.btnChangeLocation.MouseEnter += new System.EventHandler(this.btnChangeLocation_MouseEnter);
            this.btnChangeLocation.MouseLeave += new System.EventHandler(this.btnChangeLocation_MouseLeave);
            // 
            // btnNext
            // 
            this.btnNext.BackColor = System.Drawing.Color.White;
            this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnNext.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnNext.ForeColor = System.Drawing.Color.FromArgb(0, 148, 255);
            this.btnNext.Location = new System.Drawing.Point(190, 8);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(78, 24);
            this.btnNext.TabIndex = 22;
            this.btnNext.Text = "Ok";
            this.btnNext.UseVisualStyleBackColor = false;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            this.btnNext.MouseEnter += new System.EventHandler(this.btnNext_MouseEnter);
            this.btnNext.MouseLeave += new System.EventHandler(this.btnNext_MouseLeave);
            // 
            // cmbBkupLocation
            // 
            this.cmbBkupLocation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbBkupLocation.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.cmbBkupLocation.FormattingEnabled = true;
            this.cmbBkupLocation.Location = new System.Drawing.Point(158, 157);
            this.cmbBkupLocation.Name = "cmbBkupLocation";
            this.cmbBkupLocation.Size = new System.Drawing.Size(146, 23);
            this.cmbBkupLocation.TabIndex = 68;
            this.cmbBkupLocation.SelectedIndexChanged += new System.EventHandler(this.cmbBkupLocation_SelectedIndexChanged);
            // 
            // lblBcakupLoc
            // 
            this.lblBcakupLoc.AutoSize = true;
            this.lblBcakupLoc.BackColor = System.Drawing.Color.White;
            this.lblBcakupLoc.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblBcakupLoc.ForeColor = System.Drawing.Color.Black;
            this.lblBcakupLoc.Location = new System.Drawing.Point(14, 160);
            this.lblBcakupLoc.Name = "lblBcakupLoc";
            this.lblBcakupLoc.Size = new System.Drawing.Size(94, 15);
            this.lblBcakupLoc.TabIndex = 69;
            this.lblBcakupLoc.Text = "Backup Location";
            // 
            // lblHaveadisklocation
            // 
            this.lblHaveadisklocation.BackColor = System.Drawing.Color.Transparent;
            this.lblHaveadisklocation.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblHaveadisklocation.ForeColor = System.Drawing.Color.Black;
            this.lblHaveadisklocation.Location = new System.Drawing.Point(155, 223);
            this.lblHaveadisklocation.MaximumSize = new System.Drawing.Size(280, 30);
            this.lblHaveadisklocation.Name = "lblHaveadisklocation";
            this.lblHaveadisklocation.Size = new System.Drawing.Size(220, 15);
            this.lblHaveadisklocation.TabIndex = 71;
            this.lblHaveadisklocation.Text = "C:\\Program Files (x86)\\Remote Backup";
            this.lblHaveadisklocation.Click += new System.EventHandler(this.lblHaveadisklocation_Click);
            // 
            // lineL
            // 
            this.lineL.BorderColor = System.Drawing.SystemColors.Highlight;
            this.lineL.BorderWidth = 2;
            this.lineL.Name = "lineL";
            this.lineL.X1 = 1;
            this.lineL.X2 = 0;
            this.lineL.Y1 = -2;
            this.lineL.Y2 = 265;
            // 
            // lblDtTo
            // 
            this.lblDtTo.AutoSize = true;
            this.lblDtTo.BackColor = System.Drawing.Color.White;
            this.lblDtTo.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblDtTo.ForeColor = System.Drawing.Color.Black;
            this.lblDtTo.Location = new System.Drawing.Point(14, 134);
            this.lblDtTo.Name = "lblDtTo";
            this.lblDtTo.Size = new System.Drawing.Size(48, 15);
            this.lblDtTo.TabIndex = 61;
            this.lblDtTo.Text = "Date To";
            // 
            // lineR
            // 
            this.lineR.BorderColor = System.Drawing.SystemColors.Highlight;
            this.lineR.BorderWidth = 2;
            this.lineR.Name = "lineR";
            this.lineR.X1 = 437;
            this.lineR.X2 = 437;
            this.lineR.Y1 = 0;
            this.lineR.Y2 = 267;
            // 
            // dtpTo
            // 
            this.dtpTo.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.dtpTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpTo.Location = new System.Drawing.Point(158, 128);
            this.dtpTo.Name = "dtpTo";
            this.dtpTo.Size = new System.Drawing.Size(146, 23);
            this.dtpTo.TabIndex = 62;
            // 
            // lineB
            // 
            this.lineB.BorderColor = System.Drawing.SystemColors.Highlight;
            this.lineB.BorderWidth = 2;
            this.lineB.Name = "lineB";
            this.lineB.X1 = 1;
            this.lineB.X2 = 438;
            this.lineB.Y1 = 264;
            this.lineB.Y2 = 263;
            // 
            // lblWarning
            // 
            this.lblWarning.AutoSize = true;
            this.lblWarning.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
            this.lblWarning.Location = new System.Drawing.Point(14, 311);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(167, 15);
            this.lblWarning.TabIndex = 67;
            this.lblWarning.Text = "* Plugins will not be restored.";
            // 
            // lblHaveADiskLoc
            // 
            this.lblHaveADiskLoc.AutoSize = true;
            this.lblHaveADiskLoc.BackColor = System.Drawing.Color.Transparent;
            this.lblHaveADiskLoc.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblHaveADiskLoc.ForeColor = System.Drawing.Color.Black;
            this.lblHaveADiskLoc.Location = new System.Drawing.Point(14, 223);
            this.lblHaveADiskLoc.Name = "lblHaveADiskLoc";
            this.lblHaveADiskLoc.Size = new System.Drawing.Size(119, 15);
            this.lblHaveADiskLoc.TabIndex = 70;
            this.lblHaveADiskLoc.Text = "Have A Disk Location";
            // 
            // lblRestoreLocation
            // 
            this.lblRestoreLocation.BackColor = System.Drawing.Color.Transparent;
            this.lblRestoreLocation.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblRestoreLocation.ForeColor = System.Drawing.Color.Black;
            this.lblRestoreLocation.Location = new System.Drawing.Point(155, 193);
            this.lblRestoreLocation.MaximumSize = new System.Drawing.Size(280, 30);
            this.lblRestoreLocation.Name = "lblRestoreLocation";
            this.lblRestoreLocation.Size = new System.Drawing.Size(220, 15);
            this.lblRestoreLocation.TabIndex = 65;
            this.lblRestoreLocation.Text = "C:\\Program Files (x86)\\Remote Backup";
            // 
            // lblDtFrom
            // 
            this.lblDtFrom.AutoSize = true;
            this.lblDtFrom.BackColor = System.Drawing.Color.White;
            this.lblDtFrom.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblDtFrom.ForeColor = System.Drawing.Color.Black;
            this.lblDtFrom.Location = new System.Drawing.Point(14, 105);
            this.lblDtFrom.Name = "lblDtFrom";
            this.lblDtFrom.Size = new System.Drawing.Size(65, 15);
            this.lblDtFrom.TabIndex = 60;
            this.lblDtFrom.Text = "Date From";
            // 
            // lblHeader
            // 
            this.lblHeader.AutoSize = true;
            this.lblHeader.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHeader.ForeColor = System.Drawing.Color.FromArgb(0, 148, 255);
            this.lblHeader.Location = new System.Drawing.Point(3, 8);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new System.Drawing.Size(83, 19);
            this.lblHeader.TabIndex = 2;
            this.lblHeader.Text = "Restore All";
            this.lblHeader.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblHeader_MouseDown);
            this.lblHeader.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblHeader_MouseMove);
            this.lblHeader.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblHeader_MouseUp);
            // 
            // shapeContainer2
            // 
            this.shapeContainer2.Location = new System.Drawing.Point(0, 0);
            this.shapeContainer2.Margin = new System.Windows.Forms.Padding(0);
            this.shapeContainer2.Name = "shapeContainer2";
            this.shapeContainer2.Size = new System.Drawing.Size(438, 34);
            this.shapeContainer2.TabIndex = 86;
            this.shapeContainer2.TabStop = false;
            // 
            // dtpFrom
            // 
            this.dtpFrom.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.dtpFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpFrom.Location = new System.Drawing.Point(158, 99);
            this.dtpFrom.Name = "dtpFrom";
            this.dtpFrom.Size = new System.Drawing.Size(146, 23);
            this.dtpFrom.TabIndex = 59;
            // 
            // lnklabelMinimize
            // 
            this.lnklabelMinimize.AutoSize = true;
            this.lnklabelMinimize.Location = new System.Drawing.Point(306, 8);
            this.lnklabelMinimize.Name = "lnklabelMinimize";
            this.lnklabelMinimize.Size = new System.Drawing.Size(10, 13);
            this.lnklabelMinimize.TabIndex = 88;
            this.lnklabelMinimize.TabStop = true;
            this.lnklabelMinimize.Text = "-";
            this.lnklabelMinimize.Visible = false;
            this.lnklabelMinimize.Click += new System.EventHandler(this.lnklabelMinimize_Click);
            // 
            // lnklabelClose
            // 
            this.lnklabelClose.AutoSize = true;
            this.lnklabelClose.Location = new System.Drawing.Point(324, 8);
            this.lnklabelClose.Name = "lnklabelClose";
            this.lnklabelClose.Size = new System.Drawing.Size(14, 13);
            this.lnklabelClose.TabIndex = 87;
            this.lnklabelClose.TabStop = true;
            this.lnklabelClose.Text = "X";
            this.lnklabelClose.Visible = false;
            this.lnklabelClose.Click += new System.EventHandler(this.lnklabelClose_Click);
            // 
            // shapeContainer3
            // 
            this.shapeContainer3.Location = new System.Drawing.Point(0, 0);
            this.shapeContainer3.Margin = new System.Windows.Forms.Padding(0);
            this.shapeContainer3.Name = "shapeContainer3";
            this.shapeContainer3.Shapes.AddRange(new Microsoft.VisualBasic.PowerPacks.Shape[] {
            this.lineB,
            this.lineR,
            this.lineL});
            this.shapeContainer3.Size = new System.Drawing.Size(438, 335);
            this.shapeContainer3.TabIndex = 66;
            this.shapeContainer3.TabStop = false;
            // 
            // pnlControls
            // 
            this.pnlControls.ForeColor = System.Drawing.SystemColors.ControlText;
            this.pnlControls.Location = new System.Drawing.Point(1222, 9);
            this.pnlControls.Name = "pnlControls";
            this.pnlControls.Size = new System.Drawing.Size(51, 18);
            this.pnlControls.TabIndex = 85;
            // 
            // pnltopPanel
            // 
            this.pnltopPanel.BackColor = System.Drawing.Color.White;
            this.pnltopPanel.Controls.Add(this.lbtnClose);
            this.pnltopPanel.Controls.Add(this.lbtnMinimize);
            this.pnltopPanel.Controls.Add(this.lnklabelMinimize);
            this.pnltopPanel.Controls.Add(this.lnklabelClose);
            this.pnltopPanel.Controls.Add(this.pnlControls);
            this.pnltopPanel.Controls.Add(this.lblHeader);
            this.pnltopPanel.Controls.Add(this.shapeContainer2);
            this.pnltopPanel.Location = new System.Drawing.Point(0, 0);
            this.pnltopPanel.Name = "pnltopPanel";
            this.pnltopPanel.Size = new System.Drawing.Size(438, 34);
            this.pnltopPanel.TabIndex = 54;
            this.pnltopPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pnltopPanel_MouseDown);
            this.pnltopPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pnltopPanel_MouseMove);
            this.pnltopPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pnltopPanel_MouseUp);
            // 
            // lbtnClose
            // 
            this.lbtnClose.AutoSize = true;
            this.lbtnClose.BackColor = System.Drawing.Color.Silver;
            this.lbtnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lbtnClose.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Bold);
            this.lbtnClose.LinkArea = new System.Windows.Forms.LinkArea(0, 1);
            this.lbtnClose.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.lbtnClose.Location = new System.Drawing.Point(412, 9);
            this.lbtnClose.Name = "lbtnClose";
            this.lbtnClose.Size = new System.Drawing.Size(19, 16);
            this.lbtnClose.TabIndex = 90;
            this.lbtnClose.TabStop = true;
            this.lbtnClose.Text = "X";
            this.lbtnClose.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbtnClose_LinkClicked);
            this.lbtnClose.MouseEnter += new System.EventHandler(this.lbtnClose_MouseEnter);
            this.lbtnClose.MouseLeave += new System.EventHandler(this.lbtnClose_MouseLeave);
            this.lbtnClose.MouseHover += new System.EventHandler(this.lbtnClose_MouseHover);
            // 
            // lbtnMinimize
            // 
            this.lbtnMinimize.AutoSize = true;
            this.lbtnMinimize.BackColor = System.Drawing.Color.Silver;
            this.lbtnMinimize.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lbtnMinimize.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Bold);
            this.lbtnMinimize.LinkArea = new System.Windows.Forms.LinkArea(0, 1);
            this.lbtnMinimize.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.lbtnMinimize.Location = new System.Drawing.Point(387, 9);
            this.lbtnMinimize.Name = "lbtnMinimize";
            this.lbtnMinimize.Size = new System.Drawing.Size(19, 16);
            this.lbtnMinimize.TabIndex = 89;
            this.lbtnMinimize.TabStop = true;
            this.lbtnMinimize.Text = "-";
            this.lbtnMinimize.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbtnMinimize_LinkClicked);
            this.lbtnMinimize.MouseEnter += new System.EventHandler(this.lbtnMinimize_MouseEnter);
            this.lbtnMinimize.MouseLeave += new System.EventHandler(this.lbtnMinimize_MouseLeave);
            this.lbtnMinimize.MouseHover += new System.EventHandler(this.lbtnMinimize_MouseHover);
            // 
            // lblDate
            // 
            this.lblDate.AutoSize = true;
            this.lblDate.BackColor = System.Drawing.Color.White;
            this.lblDate.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblDate.ForeColor = System.Drawing.Color.Black;
            this.lblDate.Location = new System.Drawing.Point(14, 73);
            this.lblDate.Name = "lblDate";
            this.lblDate.Size = new System.Drawing.Size(72, 15);
            this.lblDate.TabIndex = 57;
            this.lblDate.Text = "Date Search";
            // 
            // lblrestoreloc
            // 
            this.lblrestoreloc.AutoSize = true;
            this.lblrestoreloc.BackColor = System.Drawing.Color.Transparent;
            this.lblrestoreloc.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblrestoreloc.ForeColor = System.Drawing.Color.Black;
            this.lblrestoreloc.Location = new System.Drawing.Point(14, 193);
            this.lblrestoreloc.Name = "lblrestoreloc";
            this.lblrestoreloc.Size = new System.Drawing.Size(99, 15);
            this.lblrestoreloc.TabIndex = 63;
            this.lblrestoreloc.Text = "Restore Location";
            // 
            // lblAssignRedirectLocation
            // 
            this.lblAssignRedirectLocation.BackColor = System.Drawing.Color.Transparent;
            this.lblAssignRedirectLocation.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAssignRedirectLocation.ForeColor = System.Drawing.Color.Black;
            this.lblAssignRedirectLocation.Location = new System.Drawing.Point(155, 196);
            this.lblAssignRedirectLocation.MaximumSize = new System.Drawing.Size(280, 30);
            this.lblAssignRedirectLocation.Name = "lblAssignRedirectLocation";
            this.lblAssignRedirectLocation.Size = new System.Drawing.Size(220, 12);
            this.lblAssignRedirectLocation.TabIndex = 64;
            this.lblAssignRedirectLocation.Text = "Original Location";
            // 
            // cmbBackupset
            // 
            this.cmbBackupset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbBackupset.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.cmbBackupset.FormattingEnabled = true;
            this.cmbBackupset.Location = new System.Drawing.Point(158, 41);
            this.cmbBackupset.Name = "cmbBackupset";
            this.cmbBackupset.Size = new System.Drawing.Size(146, 23);
            this.cmbBackupset.TabIndex = 55;
            // 
            // cmbDate
            // 
            this.cmbDate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDate.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.cmbDate.FormattingEnabled = true;
            this.cmbDate.Items.AddRange(new object[] {
            "All",
            "On Date",
            "Before Date",
            "After Date",
            "Between Dates"});
            this.cmbDate.Location = new System.Drawing.Point(158, 70);
            this.cmbDate.Name = "cmbDate";
            this.cmbDate.Size = new System.Drawing.Size(146, 23);
            this.cmbDate.TabIndex = 58;
            this.cmbDate.SelectedIndexChanged += new System.EventHandler(this.cmbDate_SelectedIndexChanged);
            // 
            // lblbackupset
            // 
            this.lblbackupset.AutoSize = true;
            this.lblbackupset.BackColor = System.Drawing.Color.White;
            this.lblbackupset.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblbackupset.ForeColor = System.Drawing.Color.Black;
            this.lblbackupset.Location = new System.Drawing.Point(14, 44);
            this.lblbackupset.Name = "lblbackupset";
            this.lblbackupset.Size = new System.Drawing.Size(66, 15);
            this.lblbackupset.TabIndex = 56;
            this.lblbackupset.Text = "Backup Set";
            // 
            // RestoreAll
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(438, 335);
            this.Controls.Add(this.pnlbuttons);
            this.Controls.Add(this.cmbBkupLocation);
            this.Controls.Add(this.lblBcakupLoc);
            this.Controls.Add(this.lblHaveadisklocation);
            this.Controls.Add(this.lblDtTo);
            this.Controls.Add(this.dtpTo);
            this.Controls.Add(this.lblWarning);
            this.Controls.Add(this.lblHaveADiskLoc);
            this.Controls.Add(this.lblRestoreLocation);
            this.Controls.Add(this.lblDtFrom);
            this.Controls.Add(this.dtpFrom);
            this.Controls.Add(this.lblDate);
            this.Controls.Add(this.lblrestoreloc);
            this.Controls.Add(this.lblAssignRedirectLocation);
            this.Controls.Add(this.cmbBackupset);
            this.Controls.Add(this.cmbDate);
            this.Controls.Add(this.lblbackupset);
            this.Controls.Add(this.pnltopPanel);
            this.Controls.Add(this.shapeContainer3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "RestoreAll";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RestoreAll";
            this.Activated += new System.EventHandler(this.RestoreAll_Activated);
            this.Load += new System.EventHandler(this.RestoreAll_Load);
            this.pnlbuttons.ResumeLayout(false);
            this.pnltopPanel.ResumeLayout(false);
            this.pnltopPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel pnlbuttons;
        internal System.Windows.Forms.Button btnCancel;
        internal System.Windows.Forms.Button btnChangeLocation;
        internal System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.ComboBox cmbBkupLocation;
        private System.Windows.Forms.ToolTip tooltipLocation;
        private System.Windows.Forms.FolderBrowserDialog fldrRestore;
        private System.Windows.Forms.Label lblBcakupLoc;
        private System.Windows.Forms.Label lblHaveadisklocation;
        private Microsoft.VisualBasic.PowerPacks.LineShape lineL;
        private System.Windows.Forms.Label lblDtTo;
        private Microsoft.VisualBasic.PowerPacks.LineShape lineR;
        private System.Windows.Forms.DateTimePicker dtpTo;
        private Microsoft.VisualBasic.PowerPacks.LineShape lineB;
        private System.Windows.Forms.Label lblWarning;
        private System.Windows.Forms.Label lblHaveADiskLoc;
        private System.Windows.Forms.Label lblRestoreLocation;
        private System.Windows.Forms.Label lblDtFrom;
        private System.Windows.Forms.Label lblHeader;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer2;
        private System.Windows.Forms.DateTimePicker dtpFrom;
        private System.Windows.Forms.LinkLabel lnklabelMinimize;
        private System.Windows.Forms.LinkLabel lnklabelClose;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer3;
        private System.Windows.Forms.Panel pnlControls;
        private System.Windows.Forms.Panel pnltopPanel;
        private System.Windows.Forms.Label lblDate;
        private System.Windows.Forms.Label lblrestoreloc;
        private System.Windows.Forms.Label lblAssignRedirectLocation;
        private System.Windows.Forms.ComboBox cmbBackupset;
        private System.Windows.Forms.ComboBox cmbDate;
        private System.Windows.Forms.Label lblbackupset;
        private System.Windows.Forms.LinkLabel lbtnClose;
        private System.Windows.Forms.LinkLabel lbtnMinimize;
    }
}
