/*
 * Opens DeleteUI as the main window, with visual styles and GDI text rendering, both set before
 * any window exists.
 */
using System;
using System.Windows.Forms;

namespace FenneFen
{
    static class Program
    {
        /// <summary>The delete program: opens the delete window.</summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DeleteUI());
        }
    }
}
