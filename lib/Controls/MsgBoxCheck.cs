/*
 * Builds a modal dialog at run time with the message, a check box and one button for each result
 * of the requested MessageBoxButtons. It shows the dialog, stores the check box state and returns
 * the chosen result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenneFen;

namespace GarleVik
{
    /// <summary>
    /// A message box with a "Don't show this again" box. Show returns the button pressed (dr when
    /// the box is closed without one) and leaves the box's state in Manager.drCheck.
    /// </summary>
    public class MsgBoxCheck
    {
        public DialogResult Show(DialogResult dr, string strCheck, string strText, string strTitle, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form frm = new Form { Text = strTitle, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(420, 170) })
            {
                Label lbl = new Label { Text = strText, Location = new Point(12, 12), Size = new Size(396, 90) };
                CheckBox chk = new CheckBox { Text = strCheck, Location = new Point(12, 105), AutoSize = true };
                frm.Controls.Add(lbl);
                frm.Controls.Add(chk);
                DialogResult[] results;
                // Any button set not listed here, including OK, gets a single OK button. Each
                // button's DialogResult closes the dialog with that value.
                switch (buttons)
                {
                    case MessageBoxButtons.OKCancel: results = new[] { DialogResult.OK, DialogResult.Cancel }; break;
                    case MessageBoxButtons.YesNo: results = new[] { DialogResult.Yes, DialogResult.No }; break;
                    case MessageBoxButtons.YesNoCancel: results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
                    case MessageBoxButtons.RetryCancel: results = new[] { DialogResult.Retry, DialogResult.Cancel }; break;
                    case MessageBoxButtons.AbortRetryIgnore: results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                    default: results = new[] { DialogResult.OK }; break;
                }
                for (int i = 0; i < results.Length; i++)
                    frm.Controls.Add(new Button { Text = results[i].ToString(), DialogResult = results[i], Location = new Point(420 - (results.Length - i) * 90, 132), Size = new Size(80, 26) });
                DialogResult res = frm.ShowDialog();
                // The check box state is written however the dialog closed, replacing any earlier
                // value.
                Manager.drCheck = chk.Checked;
                // Only a result of None is replaced by the caller's default dr.
                return res == DialogResult.None ? dr : res;
            }
        }
    }
}
