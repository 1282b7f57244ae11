/*
 * Runs frmDBConvert as the main window, with visual styles, on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace DBConvert
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new frmDBConvert());
        }
    }
}
