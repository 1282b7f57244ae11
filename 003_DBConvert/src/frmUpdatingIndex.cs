using System.Drawing;
using System.Windows.Forms;

namespace DBConvert
{
    /// <summary>
    /// Splash shown while the indexes and prep commands are written after the copy.
    /// </summary>
    public class frmUpdatingIndex : Form
    {
        public frmUpdatingIndex()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 70);
            ShowInTaskbar = false;
            TopMost = true;
            Text = "RBackup Database Conversion Wizard";
            Controls.Add(new Label { Text = "Updating index, please wait...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
