using System.Drawing;
using System.Windows.Forms;

namespace DBConvert
{
    /// <summary>
    /// Splash shown while the Access catalog is read before the conversion.
    /// </summary>
    public class frmLoading : Form
    {
        public frmLoading()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 70);
            ShowInTaskbar = false;
            TopMost = true;
            Text = "RBackup Database Conversion Wizard";
            Controls.Add(new Label { Text = "Loading, please wait...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
