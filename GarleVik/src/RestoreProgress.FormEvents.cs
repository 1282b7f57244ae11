/*
 * Handles the restore progress form's events. FTP progress and error callbacks from two Dart FTP
 * interfaces become status lines, log entries and the reply and error fields the form keeps. Two
 * timers poll the HTTP and .NET FTP clients for status text, and the FTP timer also tears down a
 * client that has stayed in the downloaded state for many ticks. Several header labels share one
 * drag state so the form can be moved by pressing on any of them. A link builds a grouped report
 * of failed restore items and opens it. A helper looks up a long path from the backup database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using Delimon.Win32.IO;
using Xceed.Zip;
using Xceed.FileSystem;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        #region ---------------- RESTORE PROGRESS ----------------
        /// <summary>
        /// Turns download progress events into one status line each time the byte count changes.
        /// Events for other statuses are only logged.
        /// </summary>
        private void ftpClient_Progress(object sender, Dart.PowerTCP.Ftp.FtpProgressEventArgs e)
        {
            try
            {
                if (e.Status == Dart.PowerTCP.Ftp.FtpFileStatus.Downloading || (e.Status == Dart.PowerTCP.Ftp.FtpFileStatus.DownloadingData))
                {
                    // lngDDownSize_Old holds the last count shown. Repeated events with the same
                    // count are skipped, so the status list and log get one entry per real change
                    // in received bytes.
                    if (lngDDownSize_Old != Convert.ToInt64(e.Count))
                    {
                        // Both lines are written to the log even when the status line below is
                        // suppressed.
                        Manager.WriteLog("=> fCP-TransferRate => " + Convert.ToDouble(e.TransferRate));
                        Manager.WriteLog("=> DOWNLOADING => (" + Convert.ToInt64(e.Count) + ", " + lngDPrepSize + ")");
                        // Once bRestoreCompleed is set, late progress events no longer add status
                        // lines. The stored count is still updated below.
                        if (!bRestoreCompleed)
                        {
                            // bLoadCustom picks the text from the language file through
                            // getcultureText, with key statusMSG44 and "Downloading" as its last
                            // argument. Otherwise the fixed English text is used. Both forms show
                            // received bytes against lngDPrepSize as "(received/total)".
                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG44", "Downloading") + "(" + SizeSuffix(Convert.ToInt64(e.Count)) + "/" +
                                    SizeSuffix(Convert.ToInt64(lngDPrepSize)) + ")");
                            else
                                AddStatus("Downloading(" + SizeSuffix(Convert.ToInt64(e.Count)) + "/" +
                                    SizeSuffix(Convert.ToInt64(lngDPrepSize)) + ")");
                        }
                        // This runs whether or not a status line was added, so the next event is
                        // compared with this count.
                        lngDDownSize_Old = Convert.ToInt64(e.Count);
                    }
                }
                else
                    Manager.WriteLog("=> FtpFileStatus => " + e.Status.ToString());
            }
            catch (System.Exception ex)
            {
            }
        }

        private void ftpClient_Trace(object sender, Dart.PowerTCP.Ftp.SegmentEventArgs e)
        {
            try
            {
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Maps FTP error constants to a readable message in sFtpError and logs it. Timed-out and
        /// host-unreachable errors share one message, and connection-reset and no-data errors share
        /// another.
        /// </summary>
        public void ftp_Error(DartFtp.ErrorConstants errConst, string Description)
        {
            try
            {
                // CantSetTransferType sets sFtpError to null instead of a message. Any constant
                // not listed falls through to its own name followed by the component's
                // description.
                if (errConst == DartFtp.ErrorConstants.wsaeTimedOut) sFtpError = "Connection to Server Timed-Out";
                else if (errConst == DartFtp.ErrorConstants.CantSetTransferType) sFtpError = null;
                else if (errConst == DartFtp.ErrorConstants.wsaEHostUnReachable) sFtpError = "Connection to Server Timed-Out";
                else if (errConst == DartFtp.ErrorConstants.wsaHostNotFound) sFtpError = "Host Name could not be resolved, often Temporary";
                else if (errConst == DartFtp.ErrorConstants.wsaEConnReset) sFtpError = "Connection was dropped externally.";
                else if (errConst == DartFtp.ErrorConstants.wsaEConnRefused) sFtpError = "Connection to the Host was refused. ";
                else if (errConst == DartFtp.ErrorConstants.wsaEConnAborted) sFtpError = "Connection aborted due to Timeout or other failure. ";
                else if (errConst == DartFtp.ErrorConstants.wsaNoData) sFtpError = "Connection was dropped externally.";
                else sFtpError = errConst + " " + Description;
                // When sFtpError is null the log line is only the prefix, because string
                // concatenation treats null as empty.
                Manager.WriteLog("=> Excp => " + sFtpError, 0);
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Splits each FTP server reply into a three-character code (mFTPReplyCode) and its text
        /// (mFTPReplyString). It keeps the server greeting and logs byte counts for binary
        /// retrievals.
        /// </summary>
        public void ftp_Progress(DartFtp.CommandConstants Ftpcmd, DartFtp.StatusConstants Status, string Reply, int Count, int Size)
        {
            if (Reply != null)
            {
                if (Reply.StartsWith("\r"))
                {
                    // A reply that starts with "\r" carries the two-character line break before
                    // the code; the code is read from characters 2 to 4. A reply shorter than
                    // five characters throws here, and nothing in this method catches it.
                    mFTPReplyCode = Reply.Substring(2, 3);
                    // The stored text drops the two leading characters. For example, "\r\n226
                    // Done" gives code "226" and text "226 Done".
                    mFTPReplyString = Reply.Substring(2, (Reply.Length - 2));
                }
                else
                {
                    // For an ordinary reply such as "150 Opening" the code is "150" and the text
                    // is the whole reply. A reply under three characters throws here, because
                    // nothing in this method catches.
                    mFTPReplyCode = Reply.Substring(0, 3);
                    mFTPReplyString = Reply;
                }
                // 220 is the standard FTP code for the service-ready greeting, so welcomMess keeps
                // the last greeting the server sent.
                if (mFTPReplyCode == "220")
                    welcomMess = mFTPReplyString;
            }
            // Only binary data retrieval is logged, with its running count. Every other command
            // passes through after the reply handling above.
            if (Ftpcmd == DartFtp.CommandConstants.RetrieveBinaryData)
            {
                Manager.WriteLog("=> ftp_Progress => " + Count.ToString());

            }
        }
        #endregion

        /// <summary>
        /// The hover pair swaps the pause button between filled and outline colours. The font is
        /// set to the same value on enter and on leave.
        /// </summary>
        private void btnPause_MouseEnter(object sender, EventArgs e)
        {
            btnPause.BackColor = colors.BACK_COLOR_RGB;
            btnPause.Font = colors.FONT_LABEL;
            btnPause.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnPause_MouseLeave(object sender, EventArgs e)
        {
            btnPause.BackColor = colors.BACK_COLOR_WHITE;
            btnPause.ForeColor = colors.FORE_COLOR_RGB;
            btnPause.Font = colors.FONT_LABEL;
        }

        #region Move Form
        /// <summary>
        /// Pressing the left button starts a drag and stores the offset from the cursor's screen
        /// point to the form's top-left corner. Any other button ends a drag. Every label in this
        /// region shares isTopPanelDragged and offset, so a drag that starts on one label can
        /// continue through another label's move handler.
        /// </summary>
        private void lblBackupSet_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                // e.X and e.Y are relative to the label that raised the event. They are converted
                // here through the form.
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                // Example: form at (100,50) and cursor at (130,60) give an offset of (-30,-10).
                offset.X = this.Location.X - point.X;
                offset.Y = this.Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        /// <summary>
        /// While a drag is active, the form is moved so the grab point stays under the cursor.
        /// Continuing the example, a cursor at (200,80) places the form at (170,70).
        /// </summary>
        private void lblBackupSet_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                // This conversion goes through pnltopPanel, not the form as in MouseDown.
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        /// <summary>
        /// Releasing any button ends the drag. Later moves leave the form where it is.
        /// </summary>
        private void lblBackupSet_MouseUp(object sender, MouseEventArgs e)
        {
            this.isTopPanelDragged = false;
        }

        private void lblbackupsetcolon_MouseUp_1(object sender, MouseEventArgs e)
        {
            this.isTopPanelDragged = false;
        }

        private void lblbackupsetcolon_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        private void lblbackupsetcolon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - point.X;
                offset.Y = this.Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }
        private void lblBLocation_MouseUp(object sender, MouseEventArgs e)
        {
            this.isTopPanelDragged = false;
        }

        private void lblBLocation_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        private void lblBLocation_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - point.X;
                offset.Y = this.Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }
        private void lblBackupSetName_MouseUp(object sender, MouseEventArgs e)
        {
            this.isTopPanelDragged = false;
        }

        private void lblBackupSetName_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        private void lblBackupSetName_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - point.X;
                offset.Y = this.Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }
        private void lblBLocationcolon_MouseUp(object sender, MouseEventArgs e)
        {
            this.isTopPanelDragged = false;
        }

        private void lblBLocationcolon_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        private void lblBLocationcolon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - point.X;
                offset.Y = this.Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }
        private void lblBackupLocation_MouseUp(object sender, MouseEventArgs e)
        {
            this.isTopPanelDragged = false;
        }

        private void lblBackupLocation_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        private void lblBackupLocation_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - point.X;
                offset.Y = this.Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }
        #endregion

        /// <summary>
        /// Shows one status line per tick. Manager's HTTP connection status takes priority, and the
        /// download status from rbhttpdownload is shown only when the connection status is empty.
        /// When both are empty, nothing is added.
        /// </summary>
        private void tmrhttpTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(Manager.HttpConnectionStatus))
                {
                    AddStatus(Manager.HttpConnectionStatus);
                }
                else if (!String.IsNullOrEmpty(rbhttpdownload.rbhttpdownload.HTTPDownloadStatus))
                {
                    AddStatus(rbhttpdownload.rbhttpdownload.HTTPDownloadStatus);
                }
            }
            catch (System.Exception ex)
            {

            }
        }


        /// <summary>
        /// Counts consecutive ticks on which the .NET FTP client reports a finished download. After
        /// 200 such ticks it disconnects and discards the client. Each tick it then shows the
        /// connection status, or, if that is empty, the client's download status.
        /// </summary>
        private void tmrNetFtpTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    // Any tick on which the download flag is false resets the count. The teardown
                    // therefore needs an unbroken run of finished ticks.
                    if (ftpClientNet.IsFtpFileDownloaded)
                    {
                        iFileCompleteCount++;
                        // With the test "> 200", the teardown happens on the 201st consecutive
                        // tick.
                        if (iFileCompleteCount > 200)
                        {
                            // Both flags are cleared before disconnecting, so they are false even
                            // if DisConnect throws, which the inner catch absorbs.
                            ftpClientNet.IsFtpFileDownloaded = false;
                            ftpClientNet.FtpConnected = false;
                            try
                            {
                                ftpClientNet.DisConnect();
                            }
                            catch (System.Exception er)
                            {
                            }
                            Manager.WriteLog("set ftpClientNet null - dana(14)", Log.info);
                            // ftpClientNet is set to null after the flags are cleared. The status
                            // read below then goes through ftpClientNet, and any exception it
                            // raises is absorbed by the outer catch.
                            ftpClientNet = null;
                            Manager.WriteLog("set ftpClientNet null - tmrNetFtp", Log.info);
                            // Do_While_Delay is called with 3000 inside the timer's own tick
                            // before the status lines below are reached.
                            Do_While_Delay(3000);
                        }
                    }
                    else
                        iFileCompleteCount = 0;
                }
                catch (System.Exception ex)
                {
                }

                // The inner try keeps a teardown failure from skipping this status update.
                if (!String.IsNullOrEmpty(Manager.NetFtpConnectionStatus))
                    AddStatus(Manager.NetFtpConnectionStatus);
                else if (!String.IsNullOrEmpty(ftpClientNet.FtpDownloadStatus))
                    AddStatus(ftpClientNet.FtpDownloadStatus);
            }
            catch (System.Exception ex)
            {

            }
        }


        /// <summary>
        /// Builds a text report of failed restore items from cRestoreList in four groups and opens
        /// it in Notepad when Counters.Restore_Error_Count is above zero. The counters are reset
        /// and logged first.
        /// </summary>
        private void lnkNotRestored_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Reset_Counters(0);
                Log_Counters_Info();
                try
                {
                    // Deletes any earlier report before the stages below write a new one.
                    if (System.IO.File.Exists(RestoreFailedlogPath))
                    {
                        Manager.WriteLog("DELE -  " + RestoreFailedlogPath);
                        System.IO.File.Delete(RestoreFailedlogPath);
                    }
                    Manager.WriteLog("Calling lnkNotRestored_LinkClicked() - " + Counters.Restore_Error_Count);
                    string sFailedLog = RestoreFailedlogPath;
                    try
                    {
                        // m is shared by all four stages, so the numbering runs on across groups.
                        // For example, two download failures are numbered 1 and 2, and a decrypt
                        // failure after them is numbered 3.
                        long m = 0;
                        //STAGE 1 => List of Downloaded Error Items.....
                        List<RestoreList> cDownloadFailed = cRestoreList.FindAll(item => item.DOWNLOAD_FAILED || item.bsDOWNLOAD_FAILED).ToList();
                        // FindAll returns an empty list rather than null when nothing matches. An
                        // empty group writes no header, entries or footer.
                        if (cDownloadFailed != null)
                        {
                            if (cDownloadFailed.Count > 0)
                            {
                                WriteFailedLog("-----------DOWNLOAD FAILED(" + cDownloadFailed.Count + ")---------------", sFailedLog);
                                foreach (RestoreList arr in cDownloadFailed)
                                {
                                    m++;
                                    // Each entry shows its number, its original size through
                                    // SizeSuffix and the original name. A reason line follows only
                                    // when the item has an exception text.
                                    WriteFailedLog("(" + m + ") => (" + SizeSuffix(Convert.ToInt64(arr.OrigSize)) + ") => " + arr.OrigName, sFailedLog);
                                    if (!String.IsNullOrEmpty(arr.Exception))
                                        WriteFailedLog("=> Reason : " + arr.Exception, sFailedLog);
                                }
                                WriteFailedLog("---------------------------------------------", sFailedLog);
                            }
                            cDownloadFailed = null;
                        }
                        //STAGE 2 => List of Decrypted Error Items.....
                        List<RestoreList> cDecryptFailed = cRestoreList.FindAll(item => item.DECRYPT_FAILED || item.bsDECRYPT_FAILED).ToList();
                        if (cDecryptFailed != null)
                        {
                            if (cDecryptFailed.Count > 0)
                            {
                                WriteFailedLog("-----------DECRYPT FAILED(" + cDecryptFailed.Count + ")-------------", sFailedLog);
                                foreach (RestoreList arr in cDecryptFailed)
                                {
                                    m++;
                                    WriteFailedLog("(" + m + ") => (" + SizeSuffix(Convert.ToInt64(arr.OrigSize)) + ") => " + arr.OrigName, sFailedLog);
                                    if (!String.IsNullOrEmpty(arr.Exception))
                                        WriteFailedLog("=> Reason : " + arr.Exception, sFailedLog);
                                }
                                WriteFailedLog("---------------------------------------------", sFailedLog);
                            }
                            cDecryptFailed = null;
                        }
                        //STAGE 3 => List of Decompressed Error Items.....
                        List<RestoreList> cDecompressFailed = cRestoreList.FindAll(item => item.DECOMPESS_FAILED || item.bsDECOMPESS_FAILED || item.DECOMPESSED_FILE_NOT_EXIST).ToList();
                        if (cDecompressFailed != null)
                        {
                            if (cDecompressFailed.Count > 0)
                            {
                                WriteFailedLog("-----------DECOMPRESS FAILED(" + cDecompressFailed.Count + ")---------------", sFailedLog);
                                foreach (RestoreList arr in cDecompressFailed)
                                {
                                    m++;
                                    WriteFailedLog("(" + m + ") => (" + SizeSuffix(Convert.ToInt64(arr.OrigSize)) + ") => " + arr.OrigName, sFailedLog);
                                    if (!String.IsNullOrEmpty(arr.Exception))
                                        WriteFailedLog("=> Reason : " + arr.Exception, sFailedLog);
                                }
                                WriteFailedLog("---------------------------------------------", sFailedLog);
                            }
                            cDecompressFailed = null;
                        }
                        //STAGE 4 => List of OTHERS ERROR Items.....
                        List<RestoreList> cOthersFailed = cRestoreList.FindAll(item => item.BB_APPLYPATCH_FAILED || item.PLUGIN_RESTORE_FAILED || item.LONGPATH_RESTORE_FAILED || item.RS_UNITE_FAILED).ToList();
                        if (cOthersFailed != null)
                        {
                            if (cOthersFailed.Count > 0)
                            {
                                WriteFailedLog("-----------OTHERS FAILED(" + cOthersFailed.Count + ")--------------", sFailedLog);
                                foreach (RestoreList arr in cOthersFailed)
                                {
                                    m++;
                                    WriteFailedLog("(" + m + ") => (" + SizeSuffix(Convert.ToInt64(arr.OrigSize)) + ") => " + arr.OrigName, sFailedLog);
                                    if (!String.IsNullOrEmpty(arr.Exception))
                                        WriteFailedLog("=> Reason : " + arr.Exception, sFailedLog);
                                }
                                WriteFailedLog("---------------------------------------------", sFailedLog);
                            }
                            cOthersFailed = null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Manager.WriteLog("Excp(Log_Failed_Info) - " + ex.Message.ToString());
                    }
                    // The report opens only when the error counter is positive and the file
                    // exists. Failures shown in the list but not counted do not open it.
                    if (Counters.Restore_Error_Count > 0)
                    {
                        if (System.IO.File.Exists(RestoreFailedlogPath))
                            Process.Start("notepad.exe", RestoreFailedlogPath);
                    }
                }
                catch (System.Exception ex)
                {
                    Manager.WriteLog("Excp(Log_Failed_Info) - " + ex.Message.ToString());
                }
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(lnkNotRestored_LinkClicked) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Looks up the folder and file of a long-path record by its numeric ID and returns them
        /// joined through AppendBS. It returns an empty string when no row is found or the query
        /// throws.
        /// </summary>
        private string get_LongPathName(long lngLPathID)
        {
            string retValue = "";
            string strSql = "";

            try
            {
                Manager.WriteLog("Calling get_LongPathName()...");
                // The ID is a long and is concatenated unquoted into the WHERE clause of the
                // LongPaths256 table query.
                strSql = "SELECT SourceFolder, SourceFile FROM RBBACKUP.dbo.[LongPaths256] WHERE LPathID = " + lngLPathID;
                DataTable cData = get_Data(strSql);
                if (cData != null)
                {
                    if (cData.Rows.Count > 0)
                    {
                        // A DBNull folder or file becomes an empty string, so a missing part still
                        // yields a usable result, such as the file name alone.
                        String lngFolder = Convert.ToString(cData.Rows[0]["SourceFolder"] == DBNull.Value ? "" : Convert.ToString(cData.Rows[0]["SourceFolder"]));
                        String lngFile = Convert.ToString(cData.Rows[0]["SourceFile"] == DBNull.Value ? "" : Convert.ToString(cData.Rows[0]["SourceFile"]));
                        // Only the first row is used if the ID matches more than one.
                        retValue = AppendBS(lngFolder) + lngFile;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(get_LongPathName) - " + ex.Message.ToString(), 0);
            }
            return retValue;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit dispose. The base form is disposed on
            // either path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
