/*
 * Shows the progress of a restore in a borderless WinForms window. Two circular gauges compare the
 * selected amount with the restored amount, while a bar and a label follow the current file. A top
 * panel lists the backup set and locations, and its mouse handlers let the user drag the window.
 * Timer ticks drive the updates. All fields declared here are static, so every instance of the
 * form shares the counters, settings and lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dart.PowerTCP.Ftp;

namespace GarleVik
{
    public partial class RestoreProgress: Form
    {
        private static bool AdvFTPServer = false;
        private static bool bConnectivityCheck = false, bFTPConnectFirstTime = true;
        /// <summary>
        /// Construction does not clear this list, so its entries carry over from one window to the
        /// next.
        /// </summary>
        private static List<SplitIDs> lstSplitIDs = new List<SplitIDs>();
        private static bool HYPERV_RESTORE_IN_PROGRESS = false;

        private static string sSelectedInfo = "";

        #region WFD


        /// <summary>
        /// Only tmrConnectivity is enabled here, so it ticks every second from construction; the
        /// restore, progress and counter timers stay idle until something enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RestoreProgress));
            this.tmrRestore = new System.Windows.Forms.Timer(this.components);
            this.tooltipInfoRLocation = new System.Windows.Forms.ToolTip(this.components);
            this.tooltipInfoFileInProgress = new System.Windows.Forms.ToolTip(this.components);
            this.tooltipInfoBLocation = new System.Windows.Forms.ToolTip(this.components);
            this.tmrProgress = new System.Windows.Forms.Timer(this.components);
            this.tmrCounters = new System.Windows.Forms.Timer(this.components);
            this.pnlMain = new System.Windows.Forms.Panel();
            this.lblpause = new System.Windows.Forms.Label();
            this.lblWorkInProgress = new System.Windows.Forms.Label();
            this.btnPause = new System.Windows.Forms.Button();
            this.pbStatus = new System.Windows.Forms.ProgressBar();
            this.lnkNotRestored = new System.Windows.Forms.LinkLabel();
            this.lblProgress = new System.Windows.Forms.Label();
            this.StatuslblTime = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblLine3 = new System.Windows.Forms.Label();
            this.lblLine1 = new System.Windows.Forms.Label();
            this.lblRestored = new System.Windows.Forms.Label();
            this.lblSelected = new System.Windows.Forms.Label();
            this.cpRestored = new GarleVik.CircularProgressBar();
            this.pnltopPanel = new System.Windows.Forms.Panel();
            this.lblExpressRestore = new System.Windows.Forms.Label();
            this.lblRlocationcolon = new System.Windows.Forms.Label();
            this.lnklblRestoreLocation = new System.Windows.Forms.LinkLabel();
            this.lblRLocation = new System.Windows.Forms.Label();
            this.lblBLocationcolon = new System.Windows.Forms.Label();
            this.chkCloseRestoreFinish = new System.Windows.Forms.CheckBox();
            this.lblbackupsetcolon = new System.Windows.Forms.Label();
            this.lblBackupLocation = new System.Windows.Forms.Label();
            this.lblBLocation = new System.Windows.Forms.Label();
            this.lbtnMinimize = new System.Windows.Forms.LinkLabel();
            this.lbtnClose = new System.Windows.Forms.LinkLabel();
            this.lblBackupSet = new System.Windows.Forms.Label();
            this.lblBackupSetName = new System.Windows.Forms.Label();
            this.cpSelected = new GarleVik.CircularProgressBar();
            this.tmrConnectivity = new System.Windows.Forms.Timer(this.components);
            this.pnlMain.SuspendLayout();
            this.pnltopPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tmrRestore
            // 
            this.tmrRestore.Interval = 1000;
            this.tmrRestore.Tick += new System.EventHandler(this.tmrRestore_Tick);
            // 
            // tmrProgress
            // 
            this.tmrProgress.Interval = 1500;
            this.tmrProgress.Tick += new System.EventHandler(this.tmrProgress_Tick);
            // 
            // tmrCounters
            // 
            this.tmrCounters.Interval = 1500;
            this.tmrCounters.Tick += new System.EventHandler(this.tmrCounters_Tick);
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = System.Drawing.Color.White;
            this.pnlMain.Controls.Add(this.lblpause);
            this.pnlMain.Controls.Add(this.lblWorkInProgress);
            this.pnlMain.Controls.Add(this.btnPause);
            this.pnlMain.Controls.Add(this.pbStatus);
            this.pnlMain.Controls.Add(this.lnkNotRestored);
            this.pnlMain.Controls.Add(this.lblProgress);
            this.pnlMain.Controls.Add(this.StatuslblTime);
            this.pnlMain.Controls.Add(this.lblStatus);
            this.pnlMain.Controls.Add(this.lblLine3);
            this.pnlMain.Controls.Add(this.lblLine1);
            this.pnlMain.Controls.Add(this.lblRestored);
            this.pnlMain.Controls.Add(this.lblSelected);
            this.pnlMain.Controls.Add(this.cpRestored);
            this.pnlMain.Controls.Add(this.pnltopPanel);
            this.pnlMain.Controls.Add(this.cpSelected);
            this.pnlMain.Location = new System.Drawing.Point(5, 7);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(611, 402);
            this.pnlMain.TabIndex = 109;
            // 
            // lblpause
            // 
            this.lblpause.AutoSize = true;
            this.lblpause.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblpause.Location = new System.Drawing.Point(489, 300);
            this.lblpause.Name = "lblpause";
            this.lblpause.Size = new System.Drawing.Size(40, 15);
            this.lblpause.TabIndex = 138;
            this.lblpause.Text = "Pause";
            this.lblpause.Visible = false;
            // 
            // lblWorkInProgress
            // 
            this.lblWorkInProgress.AutoSize = true;
            this.lblWorkInProgress.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblWorkInProgress.Location = new System.Drawing.Point(9, 275);
            this.lblWorkInProgress.Name = "lblWorkInProgress";
            this.lblWorkInProgress.Size = new System.Drawing.Size(65, 15);
            this.lblWorkInProgress.TabIndex = 137;
            this.lblWorkInProgress.Text = "Restoring :";
            // 
            // btnPause
            // 
            this.btnPause.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.btnPause.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnPause.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnPause.ForeColor = System.Drawing.Color.White;
            this.btnPause.Location = new System.Drawing.Point(486, 321);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new System.Drawing.Size(115, 25);
            this.btnPause.TabIndex = 136;
            this.btnPause.Text = "Pause";
            this.btnPause.UseVisualStyleBackColor = false;
            this.btnPause.Click += new System.EventHandler(this.btnPause_Click);
            this.btnPause.MouseEnter += new System.EventHandler(this.btnPause_MouseEnter);
            this.btnPause.MouseLeave += new System.EventHandler(this.btnPause_MouseLeave);
            // 
            // pbStatus
            // 
            this.pbStatus.BackColor = System.Drawing.Color.Gray;
            this.pbStatus.Location = new System.Drawing.Point(12, 321);
            this.pbStatus.Name = "pbStatus";
            this.pbStatus.Size = new System.Drawing.Size(472, 25);
            this.pbStatus.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbStatus.TabIndex = 134;
            // 
            // lnkNotRestored
            // 
            this.lnkNotRestored.AutoSize = true;
            this.lnkNotRestored.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lnkNotRestored.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.lnkNotRestored.LinkColor = System.Drawing.Color.Red;
            this.lnkNotRestored.Location = new System.Drawing.Point(11, 348);
            this.lnkNotRestored.Name = "lnkNotRestored";
            this.lnkNotRestored.Size = new System.Drawing.Size(81, 15);
            this.lnkNotRestored.TabIndex = 135;
            this.lnkNotRestored.TabStop = true;
            this.lnkNotRestored.Text = "Not Restored";
            this.lnkNotRestored.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lnkNotRestored.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkNotRestored_LinkClicked);
            // 
            // lblProgress
            // 
            this.lblProgress.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProgress.Location = new System.Drawing.Point(9, 291);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(553, 23);
            this.lblProgress.TabIndex = 133;
            this.lblProgress.Text = "C:\\Users\\Alex\\Downloads\\aaaaaaaaaaaaaaaaaabbbbbbbbbb\\cc\\Test.txt ...";
            this.lblProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblProgress.UseMnemonic = false;
            // 
            // StatuslblTime
            // 
            this.StatuslblTime.AutoSize = true;
            this.StatuslblTime.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.StatuslblTime.Location = new System.Drawing.Point(479, 375);
            this.StatuslblTime.Name = "StatuslblTime";
            this.StatuslblTime.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StatuslblTime.Size = new System.Drawing.Size(125, 15);
            this.StatuslblTime.TabIndex = 132;
            this.StatuslblTime.Text = "förfluten: 00:00:00:00";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblStatus.Location = new System.Drawing.Point(9, 375);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(113, 15);
            this.lblStatus.TabIndex = 131;
            this.lblStatus.Text = "Restore in progress";
            this.lblStatus.UseMnemonic = false;
            // 
            // lblLine3
            // 
            this.lblLine3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblLine3.Location = new System.Drawing.Point(12, 364);
            this.lblLine3.Name = "lblLine3";
            this.lblLine3.Size = new System.Drawing.Size(589, 2);
            this.lblLine3.TabIndex = 128;
            // 
            // lblLine1
            // 
            this.lblLine1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblLine1.Location = new System.Drawing.Point(13, 82);
            this.lblLine1.Name = "lblLine1";
            this.lblLine1.Size = new System.Drawing.Size(589, 2);
            this.lblLine1.TabIndex = 127;
            // 
            // lblRestored
            // 
            this.lblRestored.AutoSize = true;
            this.lblRestored.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRestored.Location = new System.Drawing.Point(391, 258);
            this.lblRestored.Name = "lblRestored";
            this.lblRestored.Size = new System.Drawing.Size(61, 15);
            this.lblRestored.TabIndex = 126;
            this.lblRestored.Text = "Återställd";
            // 
            // lblSelected
            // 
            this.lblSelected.AutoSize = true;
            this.lblSelected.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSelected.Location = new System.Drawing.Point(163, 258);
            this.lblSelected.Name = "lblSelected";
            this.lblSelected.Size = new System.Drawing.Size(30, 15);
            this.lblSelected.TabIndex = 125;
            this.lblSelected.Text = "Vald";
            // 
            // cpRestored
            // 
            this.cpRestored.Font = new System.Drawing.Font("Segoe UI", 15F);
            this.cpRestored.ForeColor = System.Drawing.Color.DimGray;
            this.cpRestored.LineColor = System.Drawing.Color.Silver;
            this.cpRestored.Location = new System.Drawing.Point(323, 77);
            this.cpRestored.Maximum = ((long)(100));
            this.cpRestored.MinimumSize = new System.Drawing.Size(100, 100);
            this.cpRestored.Name = "cpRestored";
            this.cpRestored.ProgressColor1 = System.Drawing.Color.Orange;
            this.cpRestored.ProgressColor2 = System.Drawing.Color.Orange;
            this.cpRestored.ProgressShape = GarleVik.CircularProgressBar._ProgressShape.Flat;
            this.cpRestored.Size = new System.Drawing.Size(190, 190);
            this.cpRestored.TabIndex = 1;
            this.cpRestored.Value = ((long)(57));
            this.cpRestored.Click += new System.EventHandler(this.cpRestored_Click);
            this.cpRestored.Paint += new System.Windows.Forms.PaintEventHandler(this.cpRestored_Paint);
            // 
            // pnltopPanel
            // 
            this.pnltopPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnltopPanel.Controls.Add(this.lblExpressRestore);
            this.pnltopPanel.Controls.Add(this.lblRlocationcolon);
            this.pnltopPanel.Controls.Add(this.lnklblRestoreLocation);
            this.pnltopPanel.Controls.Add(this.lblRLocation);
            this.pnltopPanel.Controls.Add(this.lblBLocationcolon);
            this.pnltopPanel.Controls.Add(this.chkCloseRestoreFinish);
            this.pnltopPanel.Controls.Add(this.lblbackupsetcolon);
            this.pnltopPanel.Controls.Add(this.lblBackupLocation);
            this.pnltopPanel.Controls.Add(this.lblBLocation);
            this.pnltopPanel.Controls.Add(this.lbtnMinimize);
            this.pnltopPanel.Controls.Add(this.lbtnClose);
            this.pnltopPanel.Controls.Add(this.lblBackupSet);
            this.pnltopPanel.Controls.Add(this.lblBackupSetName);
            this.pnltopPanel.Location = new System.Drawing.Point(3, 2);
            this.pnltopPanel.Name = "pnltopPanel";
            this.pnltopPanel.Size = new System.Drawing.Size(606, 83);
            this.pnltopPanel.TabIndex = 107;
            this.pnltopPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pnltopPanel_MouseDown);
            this.pnltopPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pnltopPanel_MouseMove);
            this.pnltopPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pnltopPanel_MouseUp);
            // 
            // lblExpressRestore
            // 
            this.lblExpressRestore.AutoSize = true;
            this.lblExpressRestore.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblExpressRestore.ForeColor = System.Drawing.Color.Green;
            this.lblExpressRestore.Location = new System.Drawing.Point(490, 25);
            this.lblExpressRestore.Name = "lblExpressRestore";
            this.lblExpressRestore.Size = new System.Drawing.Size(115, 19);
            this.lblExpressRestore.TabIndex = 140;
            this.lblExpressRestore.Text = "Express Restore";
            this.lblExpressRestore.Visible = false;
            // 
            // lblRlocationcolon
            // 
            this.lblRlocationcolon.AutoSize = true;
            this.lblRlocationcolon.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblRlocationcolon.Location = new System.Drawing.Point(111, 56);
            this.lblRlocationcolon.Name = "lblRlocationcolon";
            this.lblRlocationcolon.Size = new System.Drawing.Size(10, 15);
            this.lblRlocationcolon.TabIndex = 139;
            this.lblRlocationcolon.Text = ":";
            // 
            // lnklblRestoreLocation
            // 
            this.lnklblRestoreLocation.ActiveLinkColor = System.Drawing.SystemColors.Highlight;
            this.lnklblRestoreLocation.AutoSize = true;
            this.lnklblRestoreLocation.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lnklblRestoreLocation.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.lnklblRestoreLocation.LinkColor = System.Drawing.SystemColors.Highlight;
            this.lnklblRestoreLocation.Location = new System.Drawing.Point(128, 52);
            this.lnklblRestoreLocation.Name = "lnklblRestoreLocation";
            this.lnklblRestoreLocation.Size = new System.Drawing.Size(104, 19);
            this.lnklblRestoreLocation.TabIndex = 138;
            this.lnklblRestoreLocation.TabStop = true;
            this.lnklblRestoreLocation.Text = "C:\\RBS\\DEMO";
            this.lnklblRestoreLocation.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lnklblRestoreLocation.UseMnemonic = false;
            this.lnklblRestoreLocation.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnklblRestoreLocation_LinkClicked);
            // 
            // lblRLocation
            // 
            this.lblRLocation.AutoSize = true;
            this.lblRLocation.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblRLocation.Location = new System.Drawing.Point(8, 55);
            this.lblRLocation.Name = "lblRLocation";
            this.lblRLocation.Size = new System.Drawing.Size(97, 15);
            this.lblRLocation.TabIndex = 137;
            this.lblRLocation.Text = "Restore Location";
            // 
            // lblBLocationcolon
            // 
            this.lblBLocationcolon.AutoSize = true;
            this.lblBLocationcolon.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblBLocationcolon.Location = new System.Drawing.Point(111, 31);
            this.lblBLocationcolon.Name = "lblBLocationcolon";
            this.lblBLocationcolon.Size = new System.Drawing.Size(10, 15);
            this.lblBLocationcolon.TabIndex = 94;
            this.lblBLocationcolon.Text = ":";
            this.lblBLocationcolon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblBLocationcolon_MouseDown);
            this.lblBLocationcolon.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblBLocationcolon_MouseMove);
            this.lblBLocationcolon.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblBLocationcolon_MouseUp);
            // 
            // chkCloseRestoreFinish
            // 
            this.chkCloseRestoreFinish.AutoSize = true;
            this.chkCloseRestoreFinish.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 25);
            this.chkCloseRestoreFinish.Name = "chkCloseRestoreFinish";
            this.chkCloseRestoreFinish.Size = new System.Drawing.Size(176, 19);
            this.chkCloseRestoreFinish.TabIndex = 129;
            this.chkCloseRestoreFinish.Text = "Close when restore finishes";
            this.chkCloseRestoreFinish.UseVisualStyleBackColor = true;
            // 
            // lblbackupsetcolon
            // 
            this.lblbackupsetcolon.AutoSize = true;
            this.lblbackupsetcolon.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblbackupsetcolon.Location = new System.Drawing.Point(111, 7);
            this.lblbackupsetcolon.Name = "lblbackupsetcolon";
            this.lblbackupsetcolon.Size = new System.Drawing.Size(10, 15);
            this.lblbackupsetcolon.TabIndex = 93;
            this.lblbackupsetcolon.Text = ":";
            this.lblbackupsetcolon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblbackupsetcolon_MouseDown);
            this.lblbackupsetcolon.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblbackupsetcolon_MouseMove);
            this.lblbackupsetcolon.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblbackupsetcolon_MouseUp_1);
            // 
            // lblBackupLocation
            // 
            this.lblBackupLocation.AutoSize = true;
            this.lblBackupLocation.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBackupLocation.Location = new System.Drawing.Point(127, 28);
            this.lblBackupLocation.Name = "lblBackupLocation";
            this.lblBackupLocation.Size = new System.Drawing.Size(53, 19);
            this.lblBackupLocation.TabIndex = 91;
            this.lblBackupLocation.Text = "Server";
            this.lblBackupLocation.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblBackupLocation_MouseDown);
            this.lblBackupLocation.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblBackupLocation_MouseMove);
            this.lblBackupLocation.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblBackupLocation_MouseUp);
            // 
            // lblBLocation
            // 
            this.lblBLocation.AutoSize = true;
            this.lblBLocation.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblBLocation.Location = new System.Drawing.Point(8, 31);
            this.lblBLocation.Name = "lblBLocation";
            this.lblBLocation.Size = new System.Drawing.Size(96, 15);
            this.lblBLocation.TabIndex = 89;
            this.lblBLocation.Text = "Backup Location";
            this.lblBLocation.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblBLocation_MouseDown);
            this.lblBLocation.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblBLocation_MouseMove);
            this.lblBLocation.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblBLocation_MouseUp);
            // 
            // lbtnMinimize
            // 
            this.lbtnMinimize.AutoSize = true;
            this.lbtnMinimize.BackColor = System.Drawing.Color.Silver;
            this.lbtnMinimize.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Bold);
            this.lbtnMinimize.LinkArea = new System.Windows.Forms.LinkArea(0, 1);
            this.lbtnMinimize.Location = new System.Drawing.Point(556, 6);
            this.lbtnMinimize.Name = "lbtnMinimize";
            this.lbtnMinimize.Size = new System.Drawing.Size(19, 16);
            this.lbtnMinimize.TabIndex = 88;
            this.lbtnMinimize.TabStop = true;
            this.lbtnMinimize.Text = "-";
            this.lbtnMinimize.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbtnMinimize_LinkClicked);
            this.lbtnMinimize.MouseEnter += new System.EventHandler(this.lbtnMinimize_MouseEnter);
            this.lbtnMinimize.MouseLeave += new System.EventHandler(this.lbtnMinimize_MouseLeave);
            // 
            // lbtnClose
            // 
            this.lbtnClose.AutoSize = true;
            this.lbtnClose.BackColor = System.Drawing.Color.Silver;
            this.lbtnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lbtnClose.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Bold);
            this.lbtnClose.LinkArea = new System.Windows.Forms.LinkArea(0, 1);
            this.lbtnClose.Location = new System.Drawing.Point(581, 6);
            this.lbtnClose.Name = "lbtnClose";
            this.lbtnClose.Size = new System.Drawing.Size(19, 16);
            this.lbtnClose.TabIndex = 87;
            this.lbtnClose.TabStop = true;
            this.lbtnClose.Text = "X";
            this.lbtnClose.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbtnClose.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbtnClose_LinkClicked);
            this.lbtnClose.MouseEnter += new System.EventHandler(this.lbtnClose_MouseEnter);
            this.lbtnClose.MouseLeave += new System.EventHandler(this.lbtnClose_MouseLeave);
            // 
            // lblBackupSet
            // 
            this.lblBackupSet.AutoSize = true;
            this.lblBackupSet.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.lblBackupSet.Location = new System.Drawing.Point(8, 6);
            this.lblBackupSet.Name = "lblBackupSet";
            this.lblBackupSet.Size = new System.Drawing.Size(66, 15);
            this.lblBackupSet.TabIndex = 1;
            this.lblBackupSet.Text = "Backup Set";
            this.lblBackupSet.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblBackupSet_MouseDown);
            this.lblBackupSet.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblBackupSet_MouseMove);
            this.lblBackupSet.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblBackupSet_MouseUp);
            // 
            // lblBackupSetName
            // 
            this.lblBackupSetName.AutoSize = true;
            this.lblBackupSetName.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold);
            this.lblBackupSetName.Location = new System.Drawing.Point(127, 4);
            this.lblBackupSetName.Name = "lblBackupSetName";
            this.lblBackupSetName.Size = new System.Drawing.Size(59, 19);
            this.lblBackupSetName.TabIndex = 2;
            this.lblBackupSetName.Text = "Default";
            this.lblBackupSetName.UseMnemonic = false;
            this.lblBackupSetName.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblBackupSetName_MouseDown);
            this.lblBackupSetName.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblBackupSetName_MouseMove);
            this.lblBackupSetName.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblBackupSetName_MouseUp);
            // 
            // cpSelected
            // 
            this.cpSelected.Font = new System.Drawing.Font("Segoe UI", 15F);
            this.cpSelected.ForeColor = System.Drawing.Color.DimGray;
            this.cpSelected.LineColor = System.Drawing.Color.Silver;
            this.cpSelected.Location = new System.Drawing.Point(84, 77);
            this.cpSelected.Maximum = ((long)(100));
            this.cpSelected.MinimumSize = new System.Drawing.Size(100, 100);
            this.cpSelected.Name = "cpSelected";
            this.cpSelected.ProgressColor1 = System.Drawing.Color.Orange;
            this.cpSelected.ProgressColor2 = System.Drawing.Color.Orange;
            this.cpSelected.ProgressShape = GarleVik.CircularProgressBar._ProgressShape.Flat;
            this.cpSelected.Size = new System.Drawing.Size(190, 190);
            this.cpSelected.TabIndex = 0;
            this.cpSelected.Value = ((long)(57));
            // 
            // tmrConnectivity
            // 
            this.tmrConnectivity.Enabled = true;
            this.tmrConnectivity.Interval = 1000;
            this.tmrConnectivity.Tick += new System.EventHandler(this.tmrConnectivity_Tick);
            // 
            // RestoreProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DodgerBlue;
            this.ClientSize = new System.Drawing.Size(622, 415);
            this.Controls.Add(this.pnlMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RestoreProgress";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RestoreProgress";
            this.Activated += new System.EventHandler(this.RestoreProgress_Activated);
            this.Load += new System.EventHandler(this.RestoreProgress_Load);
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.pnltopPanel.ResumeLayout(false);
            this.pnltopPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        #region Vars
        /// <summary>
        /// Static, so every RestoreProgress window shares this one FTP session and it outlives any
        /// single form.
        /// </summary>
        private static FtpSession objSession = new FtpSession();
        /// <summary>
        /// These totals are static and are not reset by construction, so a second window sees the
        /// previous run's counts unless they are cleared first.
        /// </summary>
        private static long lngTotalFilesSelected = 0, lngTotalBytesSelected = 0;
        /// <summary>
        /// The restored totals are kept apart from the selected totals, so the two gauges can be
        /// compared.
        /// </summary>
        private static long lngTotalFilesRestored = 0, lngTotalBytesRestored = 0;
        private static bool bIsFCatalog = false;
        /// <summary>
        /// These counters are kept separately from the plain restored totals.
        /// </summary>
        private static long lngFCFilesRestored = 0, lngFCBytesRestored = 0;
        private static string ML_NOT_RESTORED = "";
        private static string SQL_DEFAULT_BACKUP_PATH = "";
        private static bool SQL_RESTORE_TRANSACTION_LOGS = false;
        private static bool KEEP_SQLTLOGS = false;
        private static int SQL_COMMAND_TIMEOUT = 60;
        private static int SC_RETRY_COUNT = 0;
        private static bool bXceedAES_MultiCore = false;
        /// <summary>
        /// These two are the only public fields here, so other classes can read and change them.
        /// </summary>
        public static int iPermAdd = 0;
        public static int iPermSub = 0;

        /// <summary>
        /// Like the session, this list is shared by all windows and is not cleared by construction.
        /// </summary>
        private static List<ListEntry> ftpList = new List<ListEntry>();


        /// <summary>
        /// The index of an entry names the unit for that power of the size base, with 0 meaning
        /// plain bytes. The last entry is YB, so no larger unit exists.
        /// </summary>
        static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        #endregion

        /// <summary>
        /// Only forwards to Update_Success_RStatus.
        /// </summary>
        private void ft()
        {
            Update_Success_RStatus();
        }
    }
}
