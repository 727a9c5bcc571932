/*
 * Shows a dialog prefilled from the host settings with the stored email address and activation
 * code, plus a message chosen by the caller in the label named message. OK writes both fields back
 * under the same settings keys, and ok reports whether OK closed the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;

namespace goat
{
    // asks for the email address and the activation code; OK stores both in the settings
    public class enter_license : Form
    {
        private TextBox m_email;
        private TextBox m_license;

        public enter_license(string message)
        {
            this.Text = "goat - Activation";
            this.ClientSize = new Size(400, 150);

            this.Controls.Add(new Label { Name = "message", Text = message, Bounds = new Rectangle(12, 9, 376, 45) });
            this.Controls.Add(new Label { Text = "Email address", Bounds = new Rectangle(12, 60, 100, 20) });
            this.Controls.Add(new Label { Text = "Activation code", Bounds = new Rectangle(12, 88, 100, 20) });
            m_email = new TextBox { Name = "email", Text = Instances.Settings.GetValue(goat.PARAM_email_SettingsKey, ""), Bounds = new Rectangle(118, 57, 270, 20) };
            m_license = new TextBox { Name = "license", Text = Instances.Settings.GetValue(goat.PARAM_licenseKey_SettingsKey, ""), Bounds = new Rectangle(118, 85, 270, 20) };
            this.Controls.Add(m_email);
            this.Controls.Add(m_license);
            // Clicking OK sets the form's DialogResult and then raises Click, so the settings
            // already hold the typed values when ShowDialog returns. Cancel stores nothing.
            enter_objective.makeDialog(this).Click += okButton_Click;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            Instances.Settings.SetValue(goat.PARAM_email_SettingsKey, m_email.Text);
            Instances.Settings.SetValue(goat.PARAM_licenseKey_SettingsKey, m_license.Text);
        }

        public bool ok { get { return this.DialogResult == DialogResult.OK; } }
    }
}
