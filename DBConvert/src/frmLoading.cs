using System.Drawing;
using System.Windows.Forms;

namespace DBConvert
{
    /// <summary>
    /// Splash shown while the Access catalog is read before the conversion; frmUpdatingIndex is the
    /// same splash with its own text.
    /// </summary>
    public class frmLoading : Form
    {
        public frmLoading() : this("Loading, please wait...") { }

        protected frmLoading(string sText)
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 70);
            ShowInTaskbar = false;
            TopMost = true;
            Text = "RBackup Database Conversion Wizard";
            Controls.Add(new Label { Text = sText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
