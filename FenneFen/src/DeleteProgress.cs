/*
 * Drives a delete-progress window. It places and styles the window's labels and progress controls,
 * moves the form while its top panel is dragged, and ends the whole process from the close link.
 * Data work goes through the static helpers Manager, DBConn and Filters. Reset_Marked_Files clears
 * restore marks. get_Data_SQL and get_Data_MDB each build one batch query for catalog rows with
 * Status 2 that are flagged for delete, and return an open reader; only the SQL Server path calls
 * Shrink_DB first. Status text is localized through getcultureText only when bLoadCustom is set,
 * and two helpers turn byte counts into scaled text with a unit.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Microsoft.VisualBasic.CompilerServices;
using System.Xml.XPath;

namespace FenneFen
{
    public partial class DeleteProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// Picks a fixed pixel layout by matching the exact culture string. Captions differ in
        /// length between languages, so the colon labels and the value labels beside them move
        /// right: the colon is at x=111 and the value at x=127 for English US, but at 176 and 192
        /// for French (Canadian). The left-hand captions stay at x=8. The status time label's x is
        /// tuned per language.
        /// </summary>
        private void setuicontrolsML(string culture)
        {
            // Any exception is swallowed, and controls already moved keep their new positions.
            try
            {
                string text = culture;
                // The third argument false asks for a binary, case-sensitive compare, so "english
                // us" does not match here and falls through to the final else branch.
                if (Operators.CompareString(text, "English US", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(111, 7);
                    lblBackupSetName.Location = new Point(127, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(111, 31);
                    lblBackupLocation.Location = new Point(127, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(111, 56);
                    lnklblRestoreLocation.Location = new Point(128, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(153, 258);
                    lblRestored.Location = new Point(389, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(483, 375);
                }
                else if (Operators.CompareString(text, "French (Canadian)", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(176, 7);
                    lblBackupSetName.Location = new Point(192, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(176, 31);
                    lblBackupLocation.Location = new Point(192, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(176, 56);
                    lnklblRestoreLocation.Location = new Point(193, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(153, 258);
                    lblRestored.Location = new Point(389, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(490, 375);
                }
                else if (Operators.CompareString(text, "German", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(180, 7);
                    lblBackupSetName.Location = new Point(190, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(180, 31);
                    lblBackupLocation.Location = new Point(190, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(180, 56);
                    lnklblRestoreLocation.Location = new Point(190, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(146, 258);
                    lblRestored.Location = new Point(386, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(470, 375);
                }
                else if (Operators.CompareString(text, "Hungarian", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(176, 7);
                    lblBackupSetName.Location = new Point(192, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(176, 31);
                    lblBackupLocation.Location = new Point(192, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(176, 56);
                    lnklblRestoreLocation.Location = new Point(193, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(146, 258);
                    lblRestored.Location = new Point(386, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(498, 375);
                }
                else if (Operators.CompareString(text, "Italian", false) == 0)
                {
                    // This branch does not move lblRLocation, lblRlocationcolon or
                    // lnklblRestoreLocation, so those keep whatever position they already had. Its
                    // second row also sits lower, at y=35/36/33 instead of 31/31/28.
                    lblBackupSet.Location = new Point(6, 6);
                    lblbackupsetcolon.Location = new Point(128, 7);
                    lblBackupSetName.Location = new Point(144, 4);
                    lblBLocation.Location = new Point(5, 35);
                    lblBLocationcolon.Location = new Point(128, 36);
                    lblBackupLocation.Location = new Point(144, 33);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(146, 258);
                    lblRestored.Location = new Point(386, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(472, 375);
                }
                else if (Operators.CompareString(text, "Portuguese", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(176, 7);
                    lblBackupSetName.Location = new Point(192, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(176, 31);
                    lblBackupLocation.Location = new Point(192, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(176, 56);
                    lnklblRestoreLocation.Location = new Point(193, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(146, 258);
                    lblRestored.Location = new Point(386, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(471, 375);
                }
                else if (Operators.CompareString(text, "Spanish (Spanish)", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(176, 7);
                    lblBackupSetName.Location = new Point(192, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(176, 31);
                    lblBackupLocation.Location = new Point(192, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(176, 56);
                    lnklblRestoreLocation.Location = new Point(193, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(146, 258);
                    lblRestored.Location = new Point(386, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(455, 375);
                }
                else if (Operators.CompareString(text, "Swedish", false) == 0)
                {
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(176, 7);
                    lblBackupSetName.Location = new Point(192, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(176, 31);
                    lblBackupLocation.Location = new Point(192, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(176, 56);
                    lnklblRestoreLocation.Location = new Point(193, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(163, 258);
                    lblRestored.Location = new Point(391, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(479, 375);
                }
                else
                {
                    // Any culture string not matched above gets the same coordinates as English
                    // US.
                    lblBackupSet.Location = new Point(8, 6);
                    lblbackupsetcolon.Location = new Point(111, 7);
                    lblBackupSetName.Location = new Point(127, 4);
                    lblBLocation.Location = new Point(8, 31);
                    lblBLocationcolon.Location = new Point(111, 31);
                    lblBackupLocation.Location = new Point(127, 28);
                    lblRLocation.Location = new Point(8, 55);
                    lblRlocationcolon.Location = new Point(111, 56);
                    lnklblRestoreLocation.Location = new Point(128, 52);
                    chkCloseDeleteFinish.Location = new Point(301, 34);
                    lblSelected.Location = new Point(153, 258);
                    lblRestored.Location = new Point(389, 258);
                    lblWorkInProgress.Location = new Point(9, 280);
                    StatuslblTime.Location = new Point(483, 375);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Closing first checks bDeleteCompleed. While the delete is still running, the user must
        /// confirm, and answering No leaves the window open with nothing changed. Once the delete
        /// is done, the shutdown runs without asking.
        /// </summary>
        private void lbtnClose_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // An exception from any shutdown step, such as Process.Kill being refused, is
            // swallowed here. The steps after it are then skipped, and the window stays open.
            try
            {
                if (!this.bDeleteCompleed)
                {
                    string text = "Are you sure,do you want to close the delete window?";
                    DialogResult dialogResult = MessageBox.Show(text, RKey.PRODUCT_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dialogResult == DialogResult.Yes)
                    {
                        // Kills the first process named "FenneFen" found, then stops looking. If
                        // that is this process, the process ends at this point.
                        Process[] processesByName = Process.GetProcessesByName("FenneFen");
                        Process[] array = processesByName;
                        for (int i = 0; i < array.Length; i++)
                        {
                            Process process = array[i];
                            if (process.ProcessName == "FenneFen")
                            {
                                process.Kill();
                                break;
                            }
                        }
                        processesByName = null;
                        Application.ExitThread();
                        // Environment.Exit ends the process with exit code 0 and does not return
                        // normally to this method.
                        Environment.Exit(0);
                        Environment.Exit(Environment.ExitCode);
                        Application.Exit();
                        this.Close();
                    }
                }
                else
                {
                    // Completed path: the same process shutdown as the confirmed path above, with
                    // no prompt.
                    Process[] processesByName2 = Process.GetProcessesByName("FenneFen");
                    Process[] array2 = processesByName2;
                    for (int j = 0; j < array2.Length; j++)
                    {
                        Process process2 = array2[j];
                        if (process2.ProcessName == "FenneFen")
                        {
                            process2.Kill();
                            break;
                        }
                    }
                    processesByName2 = null;
                    Application.ExitThread();
                    Environment.Exit(0);
                    Environment.Exit(Environment.ExitCode);
                    Application.Exit();
                    this.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The form is minimized directly from a link label, not from a standard window caption
        /// button.
        /// </summary>
        private void lbtnMinimize_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            base.WindowState = FormWindowState.Minimized;
        }
        /// <summary>
        /// Handles the restored-progress control's Paint event by running the form's own base paint
        /// handling with that control's paint arguments. If that throws, the whole form is
        /// invalidated so that another repaint is queued. The outer try swallows anything
        /// Invalidate itself throws.
        /// </summary>
        private void cpRestored_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                try
                {
                    base.OnPaint(e);
                }
                catch (Exception)
                {
                    this.Invalidate();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears all restore marks so that no earlier selection carries over. The statements run
        /// in order: the CATALOG flags, then the SETNAMES status, then the Split_Data status. A
        /// failure in either of the first two jumps to the outer catch, which logs it and skips the
        /// rest.
        /// </summary>
        private void Reset_Marked_Files()
        {
            int num = 0;
            try
            {
                Manager.WriteLog("Calling Reset_Marked_Files()...");
                // Matching both 1 and -1 resets rows marked under either true-value form. The SQL
                // query below tests DELETE = 1 and the OLE DB query tests DELETE = -1.
                string sSQL = "UPDATE [CATALOG] SET [RESTORE] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
                num = set_Data(sSQL);
                sSQL = "UPDATE [SETNAMES] SET [RStatus] = 0";
                num = set_Data(sSQL);
                // The Split_Data reset has its own try, so a failure there is ignored without a
                // log entry and does not count as a failure of the whole reset.
                try
                {
                    sSQL = "UPDATE [Split_Data] SET [RStatus] = 0";
                    num = set_Data(sSQL);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Parses the text as a 64-bit integer and formats it with group separators and no
        /// decimals, using the current culture. For example, "1234567" becomes "1,234,567" under
        /// en-US. Non-numeric or out-of-range text throws to the caller, and a null string converts
        /// to 0.
        /// </summary>
        public string ToFormattedThousands(string number)
        {
            return Convert.ToInt64(number).ToString("N0");
        }
        /// <summary>
        /// Scales a byte count by powers of 1024. The unit index is the integer part of log base
        /// 1024, and the value is divided by 1 shifted left by ten times that index. Example:
        /// 1,572,864 gives a log of about 2.06, so the index is 2, the divisor is 1 &lt;&lt; 20 =
        /// 1,048,576, and the text is "1.50" followed by SizeSuffixes[2]. The result has two
        /// decimals with group separators.
        /// </summary>
        private static string SizeSuffix(long value)
        {
            string result;
            try
            {
                // A negative value is formatted from its magnitude and then prefixed with "-".
                if (value < 0L)
                {
                    result = "-" + SizeSuffix(-value);
                    return result;
                }
                if (value == 0L)
                {
                    result = "0.0 bytes";
                    return result;
                }
                // The cast truncates toward zero, which acts as floor here because value is at
                // least 1 at this point.
                int num = (int)Math.Log((double)value, 1024.0);
                decimal d = (decimal)value / (1L << num * 10);
                result = string.Format("{0:n2} {1}", d, DeleteProgress.SizeSuffixes[num]);
                return result;
            }
            catch
            {
            }
            // When anything in the scaling throws, such as an index past the end of SizeSuffixes,
            // this fallback runs. The n2 format has no effect on a string argument, so the result
            // is "0.0 bytes".
            result = string.Format("{0:n2} {1}", "0.0", "bytes");
            return result;
        }
        /// <summary>
        /// Formats a byte count with one decimal and a unit from B up to EB, keeping the sign.
        /// Example: -1536 has magnitude 1536 and a log of about 1.06, which floors to index 1; 1536
        /// / 1024 = 1.5, so the text is "-1.5 KB". Rounding to one decimal means a value just under
        /// a unit boundary can show as 1024 of the lower unit: 1,048,575 gives "1024 KB".
        /// </summary>
        private static string BytesToString(long byteCount)
        {
            string[] array = new string[]
            {
                "B",
                "KB",
                "MB",
                "GB",
                "TB",
                "PB",
                "EB"
            };
            // Zero is handled first because Math.Log(0) is negative infinity, which cannot be
            // turned into an array index.
            if (byteCount == 0L)
            {
                return "0 " + array[0];
            }
            long num = Math.Abs(byteCount);
            int num2 = Convert.ToInt32(Math.Floor(Math.Log((double)num, 1024.0)));
            double num3 = Math.Round(num / Math.Pow(1024.0, (double)num2), 1);
            // The number is appended through the current culture's default double formatting, so
            // the decimal separator follows the user's locale.
            return Math.Sign(byteCount) * num3 + " " + array[num2];
        }
        /// <summary>
        /// Applies the shared theme from the static colors members to the control-box links, both
        /// circular progress controls, the labels and the panels. The form itself takes the accent
        /// back colour, while pnlMain is set to white. If one assignment fails, the remaining ones
        /// are skipped and a single log entry is written.
        /// </summary>
        protected void ControlStyle()
        {
            try
            {
                this.lbtnClose.BackColor = colors.BACK_COLOR_RGB;
                this.lbtnClose.Font = colors.FONT_CLOSE_BTN;
                this.lbtnClose.ForeColor = colors.FORE_COLOR_WHITE;
                this.lbtnClose.LinkColor = colors.FORE_COLOR_WHITE;
                this.lbtnClose.ActiveLinkColor = colors.FORE_COLOR_WHITE;
                this.lbtnClose.LinkBehavior = LinkBehavior.NeverUnderline;
                this.lbtnMinimize.BackColor = colors.BACK_COLOR_RGB;
                this.lbtnMinimize.Font = colors.FONT_CLOSE_BTN;
                this.lbtnMinimize.ForeColor = colors.FORE_COLOR_WHITE;
                this.lbtnMinimize.LinkColor = colors.FORE_COLOR_WHITE;
                this.lbtnMinimize.ActiveLinkColor = colors.FORE_COLOR_WHITE;
                this.lbtnMinimize.LinkBehavior = LinkBehavior.NeverUnderline;
                this.cpSelected.ProgressColor1 = colors.FORE_COLOR_RGB;
                this.cpSelected.ProgressColor2 = colors.FORE_COLOR_RGB;
                this.cpSelected.LineColor = colors.FORE_COLOR_RGB;
                this.cpSelected.ForeColor = colors.FORE_COLOR_RGB;
                this.cpRestored.ProgressColor1 = colors.FORE_COLOR_RGB;
                this.cpRestored.ProgressColor2 = colors.FORE_COLOR_RGB;
                this.cpRestored.LineColor = colors.FORE_COLOR_RGB;
                this.cpRestored.ForeColor = colors.FORE_COLOR_RGB;
                this.lblBackupSet.ForeColor = colors.FORE_COLOR_BLACK;
                this.lblBackupSet.Font = colors.FONT_LABEL_NORMAL;
                this.lblBackupSet.BackColor = colors.BACK_COLOR_WHITE;
                this.lblBLocation.ForeColor = colors.FORE_COLOR_BLACK;
                this.lblBLocation.Font = colors.FONT_LABEL_NORMAL;
                this.lblBLocation.BackColor = colors.BACK_COLOR_WHITE;
                this.lblBackupSetName.ForeColor = colors.FORE_COLOR_BLACK;
                this.lblBackupSetName.BackColor = colors.BACK_COLOR_WHITE;
                this.lnklblRestoreLocation.ForeColor = colors.FORE_COLOR_BLACK;
                this.lnklblRestoreLocation.BackColor = colors.BACK_COLOR_WHITE;
                this.lblBackupLocation.ForeColor = colors.FORE_COLOR_BLACK;
                this.lblBackupLocation.BackColor = colors.BACK_COLOR_WHITE;
                this.lblSelected.ForeColor = colors.FORE_COLOR_RGB;
                this.lblSelected.Font = colors.FONT_LABEL;
                this.lblSelected.BackColor = colors.BACK_COLOR_WHITE;
                this.lblRestored.ForeColor = colors.FORE_COLOR_RGB;
                this.lblRestored.Font = colors.FONT_LABEL;
                this.lblRestored.BackColor = colors.BACK_COLOR_WHITE;
                this.chkCloseDeleteFinish.ForeColor = colors.FORE_COLOR_BLACK;
                this.chkCloseDeleteFinish.Font = colors.FONT_LABEL_NORMAL;
                this.chkCloseDeleteFinish.BackColor = colors.BACK_COLOR_WHITE;
                this.lblStatus.ForeColor = colors.FORE_COLOR_BLACK;
                this.lblStatus.BackColor = colors.BACK_COLOR_WHITE;
                this.StatuslblTime.ForeColor = colors.FORE_COLOR_BLACK;
                this.StatuslblTime.BackColor = colors.BACK_COLOR_WHITE;
                this.cpSelected.Font = colors.FONT_LABEL;
                this.cpSelected.BackColor = colors.BACK_COLOR_WHITE;
                this.cpRestored.Font = colors.FONT_LABEL;
                this.cpRestored.BackColor = colors.BACK_COLOR_WHITE;
                this.lblProgress.Font = colors.FONT_LABEL;
                this.lblProgress.BackColor = colors.BACK_COLOR_WHITE;
                this.lblProgress.ForeColor = colors.FORE_COLOR_RGB;
                this.BackColor = colors.BACK_COLOR_RGB;
                this.pnlMain.BackColor = colors.BACK_COLOR_WHITE;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ControlStyle) - Ex : " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Starts a drag with the left button only. It stores the offset from the form's top-left
        /// corner to the pressed point in screen coordinates. Example: with the form at (100,100)
        /// and a press at screen (150,110), the offset is (-50,-10). Any other button cancels a
        /// drag.
        /// </summary>
        private void pnltopPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                this.offset = default(Point);
                this.offset.X = this.Location.X - point.X;
                this.offset.Y = this.Location.Y - point.Y;
            }
            else
                isTopPanelDragged = false;
        }
        /// <summary>
        /// While a drag is active, each move converts the cursor to screen coordinates and adds the
        /// stored offset. Continuing the example, a cursor at screen (200,130) moves the form to
        /// (150,120).
        /// </summary>
        private void pnltopPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point point = this.pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                point.Offset(this.offset);
                this.Location = point;
            }
        }
        /// <summary>
        /// Releasing the button ends the drag, so later moves no longer reposition the form.
        /// </summary>
        private void pnltopPanel_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }
        /// <summary>
        /// The hover colours for the minimize and close links swap between the mouse-over and
        /// mouse-leave theme colours.
        /// </summary>
        private void lbtnMinimize_MouseEnter(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }
        private void lbtnMinimize_MouseLeave(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }
        private void lbtnClose_MouseEnter(object sender, EventArgs e)
        {
            lbtnClose.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }
        private void lbtnClose_MouseLeave(object sender, EventArgs e)
        {
            lbtnClose.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }
        /// <summary>
        /// Releasing the button over this label also ends a drag, so a drag ends even if the button
        /// comes up there.
        /// </summary>
        private void label1_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }
        /// <summary>
        /// Shrinks the database files before a large query and shows a status line while it runs.
        /// The status is cleared after the shrink succeeds. A failure is logged and not rethrown,
        /// so the caller goes on querying either way.
        /// </summary>
        private void Shrink_DB()
        {
            try
            {
                Manager.WriteLog("Shrink_DB - START");
                if (this.bLoadCustom)
                {
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG3", "Shrink Database files") + "...");
                }
                else
                {
                    AddStatus("Shrink Database files...");
                }
                // DoEvents lets the new status text paint before the blocking database call.
                Application.DoEvents();
                // One batch shrinks the RBBACKUP_log file toward 1 MB and drops clean buffers. It
                // then frees the plan cache, switches this connection to tempdb and shrinks
                // TEMPDEV toward 1 MB.
                string text = " DBCC SHRINKFILE (RBBACKUP_log, 1)  DBCC DROPCLEANBUFFERS  DBCC FREEPROCCACHE  USE TEMPDB DBCC SHRINKFILE (TEMPDEV, 1) ";
                using (SqlConnection sqlConnection = new SqlConnection(DBConn.Conn_String))
                {
                    SqlCommand sqlCommand = new SqlCommand(text, sqlConnection);
                    // A timeout of 0 lets the shrink run for as long as it needs.
                    sqlCommand.CommandTimeout = 0;
                    sqlConnection.Open();
                    Manager.WriteLog("Shrink_DB - Qry - " + text);
                    sqlCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                    sqlCommand = null;
                }
                AddStatus("");
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Shrink_DB) - " + ex.Message.ToString(), 0);
            }
            // For selections of more than 500,000 files, the method pauses 5 seconds before
            // returning. This pause happens even when the shrink failed.
            if (Counters.Files_Selected > 500000L)
            {
                Thread.Sleep(5000);
            }
            Manager.WriteLog("Shrink_DB - END");
        }
        /// <summary>
        /// SQL Server path: shrinks first, then fetches up to Manager.Batch_Size catalog rows with
        /// Status 2 and DELETE = 1. Rows are ordered by RStatus, then by Filters.SORT_ORDER. The
        /// method returns null if building the query, connecting or executing fails, so callers
        /// must check for null before reading.
        /// </summary>
        private SqlDataReader get_Data_SQL()
        {
            SqlDataReader sqlDataReader = null;
            try
            {
                this.Shrink_DB();
                // The flag is set before the query and is not cleared in this method.
                this.bFetchingItemsFromDB = true;
                if (this.bLoadCustom)
                {
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG4", "Querying database, Please wait") + "...");
                }
                else
                {
                    AddStatus("Querying database, Please wait...");
                }
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
                Manager.WriteLog("CALLING get_Data_SQL()...");
                Application.DoEvents();
                // An empty sort order is replaced with [PREPSIZE]. The value is written back to
                // Filters, so it stays in effect for later calls as well.
                if (string.IsNullOrEmpty(Filters.SORT_ORDER))
                {
                    Filters.SORT_ORDER = "[PREPSIZE]";
                }
                // BBCatID is always in the column list. It is the real value only when
                // Filters.REVERSE_SPLIT is set and the constant 0 otherwise, so readers can ask
                // for the column either way.
                string text = ", 0 AS [BBCatID] ";
                if (Filters.REVERSE_SPLIT)
                {
                    text = ", C.[BBCatID] ";
                }
                // The outer joins keep catalog rows that have no long path, set or patch; those
                // columns come back as NULL. OrigName is the long-path folder plus file only when
                // LPathID > 0 and the long-path row belongs to the same set; otherwise it is
                // Filename.
                string text2 = string.Concat(new object[]
                {
                    "SELECT TOP ",
                    Manager.Batch_Size,
                    " C.[ID], C.DateStamp, C.SetNameID, C.Extension, C.[File], C.[DELETE], C.Attributes, C.[Filename], ",
                    " C.StoreMethod, C.StoreName, C.LongPathID, C.OrigSize, C.PrepSize, C.TrfResult, C.PrepResult, C.[Patch], C.FullPFolder, ",
                    " '' AS LongPath, CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN ",
                    " (L.SourceFolder + '\\' + L.SourceFile) ELSE C.[Filename] END AS OrigName, C.SubFolder, C.EncryptMethod, C.[Plugin], ",
                    " C.ModifiedDate, C.PatchName, C.DependentFolder, C.BackupLocation, C.LPathID, C.[Delete], ",
                    " S.[Name] AS SetName, C.[RStatus], ",
                    " P.BasePatchName, ",
                    " C.[BitBackupModule], C.Split, C.SplitCount, P.PatchCount, ",
                    " C.CloudBackupLocation, C.S3ID, C.DBXID, C.ODID, C.GDID, C.OneDriveFileID, C.GoogleDriveFileID, C.[HyperVCatID] ",
                    text,
                    " FROM [Catalog] C ",
                    " LEFT OUTER JOIN LongPaths256 L ON C.LPathID = L.LPathID ",
                    " LEFT OUTER JOIN SetNames S ON S.[ID] = C.SetNameID ",
                    " LEFT OUTER JOIN [Patch] P ON C.SetNameID = P.SetNameID AND C.[Filename] = P.[Filename] AND P.CatalogID = C.[ID] ",
                    " WHERE (C.[Status] = 2) AND ([DELETE] = 1) ",
                    " ORDER BY C.[RStatus], ",
                    Filters.SORT_ORDER
                });
                Manager.WriteLog("sQuery - " + text2);
                try
                {
                    // The reader needs its connection open, so the connection is not closed here.
                    // No CommandBehavior is passed, so closing the returned reader alone does not
                    // close this connection.
                    SqlConnection sqlConnection = new SqlConnection(DBConn.Conn_String);
                    SqlCommand sqlCommand = new SqlCommand(text2, sqlConnection);
                    // The query may run for up to 600 seconds before it times out.
                    sqlCommand.CommandTimeout = 600;
                    sqlConnection.Open();
                    sqlDataReader = sqlCommand.ExecuteReader();
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(get_Data_SQL) - " + ex.Message.ToString(), 0);
                }
                Application.DoEvents();
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            }
            catch (Exception ex2)
            {
                Manager.WriteLog("Excp(get_Data_SQL) - " + ex2.Message.ToString(), 0);
            }
            return sqlDataReader;
        }
        /// <summary>
        /// OLE DB path: fetches up to Manager.Batch_Size FULLCATALOG rows with Status 2 and DELETE
        /// = -1, newest ID first. It does not shrink anything first, and returns null on any
        /// failure.
        /// </summary>
        private OleDbDataReader get_Data_MDB()
        {
            OleDbDataReader oleDbDataReader = null;
            try
            {
                this.bFetchingItemsFromDB = true;
                if (this.bLoadCustom)
                {
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG4", "Querying database, Please wait") + "...");
                }
                else
                {
                    AddStatus("Querying database, Please wait...");
                }
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
                Manager.WriteLog("CALLING get_Data_MDB()...");
                Application.DoEvents();
                // The default sort order is still stored in Filters, but this query always orders
                // by ID descending instead.
                if (string.IsNullOrEmpty(Filters.SORT_ORDER))
                {
                    Filters.SORT_ORDER = "[PREPSIZE]";
                }
                // As in the SQL path, BBCatID is always present: the real value under
                // REVERSE_SPLIT, and 0 otherwise.
                string text = ", 0 AS [BBCatID] ";
                if (Filters.REVERSE_SPLIT)
                {
                    text = ", FC.[BBCatID] ";
                }
                // SetName is always an empty string here, and OrigName is read directly instead of
                // being built from a long path. SourceFolder and SourceFile come back as separate
                // columns. The columns are in a different order than in the SQL path, so code that
                // reads both readers must look columns up by name, not by position.
                string text2 = string.Concat(new object[]
                {
                    "SELECT TOP ",
                    Manager.Batch_Size,
                    " FC.[ID], FC.[DateStamp], FC.[SetNameID], FC.[Extension], FC.[File], FC.[DELETE], FC.[Attributes], FC.[Filename], ",
                    " FC.[StoreMethod], FC.[StoreName], FC.[LongPathID], FC.[OrigSize], FC.[PrepSize], FC.[TrfResult], FC.[PrepResult], FC.[Patch], FC.[FullPFolder], ",
                    " '' AS LongPath, FC.[OrigName], FC.[SubFolder], FC.EncryptMethod, FC.[Plugin], FC.[Split], FC.[SplitCount], [PatchCount], ",
                    " FC.[ModifiedDate], FC.[PatchName], FC.[DependentFolder], FC.[BackupLocation], FC.[LPathID], '' AS SetName, FC.[RStatus], ",
                    " P.[BasePatchName], ",
                    "FC.[BitBackupModule], ",
                    " FC.[CloudBackupLocation], FC.[S3ID], FC.[DBXID], FC.[ODID], FC.[GDID], FC.[OneDriveFileID], FC.[GoogleDriveFileID], ",
                    " FC.[SourceFolder], FC.[SourceFile], FC.[HyperVCatID] ",
                    text,
                    " FROM FULLCATALOG FC ",
                    " LEFT JOIN [Patch] P ON FC.[SetNameID] = P.[SetNameID] AND P.[CatalogID] = FC.[ID] ",
                    " WHERE FC.[Status] = 2 AND FC.[DELETE] = -1 ",
                    " ORDER BY FC.[ID] DESC;"
                });
                Manager.WriteLog("sQuery - " + text2);
                try
                {
                    // The connection stays open for the returned reader, with the default command
                    // timeout.
                    OleDbConnection oleDbConnection = new OleDbConnection(DBConn.Conn_String);
                    OleDbCommand oleDbCommand = new OleDbCommand(text2, oleDbConnection);
                    oleDbConnection.Open();
                    oleDbDataReader = oleDbCommand.ExecuteReader();
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(get_Data_MDB) - " + ex.Message.ToString(), 0);
                }
                Application.DoEvents();
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            }
            catch (Exception ex2)
            {
                Manager.WriteLog("Excp(get_Data_MDB) - " + ex2.Message.ToString());
            }
            return oleDbDataReader;
        }

    }
}
