// Stand-in for the Active Directory sign-in dialog (a sign-in service, not rebuilt here): it asks for
// domain, user and password, and its check refuses every sign-in, as no directory runs here.
// Closing the dialog without a passed sign-in ends the program.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarleVik
{
    public class frmAuthForm : Form
    {
        private TextBox txtDomain = new TextBox { Location = new Point(100, 15), Width = 220 };
        private TextBox txtUser = new TextBox { Location = new Point(100, 45), Width = 220 };
        private TextBox txtPassword = new TextBox { Location = new Point(100, 75), Width = 220, UseSystemPasswordChar = true };
        private bool bSignedIn = false;

        public frmAuthForm()
        {
            Text = "Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(340, 150);
            txtDomain.Text = Environment.UserDomainName;
            txtUser.Text = Environment.UserName;
            Controls.Add(new Label { Text = "Domain", Location = new Point(12, 18), AutoSize = true });
            Controls.Add(new Label { Text = "User", Location = new Point(12, 48), AutoSize = true });
            Controls.Add(new Label { Text = "Password", Location = new Point(12, 78), AutoSize = true });
            Controls.AddRange(new Control[] { txtDomain, txtUser, txtPassword });
            Button btnOK = new Button { Text = "Sign in", Location = new Point(160, 110), Width = 75 };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(245, 110), Width = 75, DialogResult = DialogResult.Cancel };
            btnOK.Click += (s, e) =>
            {
                if (SignIn(txtDomain.Text.Trim(), txtUser.Text.Trim(), txtPassword.Text))
                {
                    bSignedIn = true;
                    DialogResult = DialogResult.OK;
                }
                else
                    MessageBox.Show("Sign-in failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            FormClosed += (s, e) => { if (!bSignedIn) Environment.Exit(1); };
        }

        /// <summary>The directory's check. No Active Directory runs here, so every sign-in is refused.</summary>
        public static bool SignIn(string sDomain, string sUser, string sPassword)
        {
            return false;
        }
    }
}
