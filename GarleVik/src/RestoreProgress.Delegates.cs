/*
 * Declares two delegate types nested in the RestoreProgress form: one with no parameters, and one
 * taking a message string.
 */
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// Inside RestoreProgress, this nested type hides System.Threading.ThreadStart from the
        /// using directive.
        /// </summary>
        public delegate void ThreadStart();

        public delegate void UpdateStatus(string strMessage);
    }
}
