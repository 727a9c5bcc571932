/*
 * Asks for the objective's value in a fixed dialog. The static makeDialog gives this window and
 * the other goat windows the same border and OK/Cancel pair. The typed text comes back unparsed
 * through valueText, so turning it into a number is left to the caller.
 */
using System.Drawing;
using System.Windows.Forms;

namespace goat
{
    // asks the user for the objective's value at the current variables
    public class enter_objective : Form
    {
        private TextBox m_value;

        public enter_objective()
        {
            this.Text = "goat - Objective";
            this.ClientSize = new Size(330, 100);

            this.Controls.Add(new Label { Text = "Please enter the objective's value for the current variables. Close this window to stop the optimization.", Bounds = new Rectangle(12, 9, 306, 30) });
            m_value = new TextBox { Name = "value", Bounds = new Rectangle(12, 42, 306, 20) };
            this.Controls.Add(m_value);
            makeDialog(this);
        }

        // a fixed dialog with OK and Cancel at its bottom right; returns OK
        internal static Button makeDialog(Form dialog)
        {
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            // Buttons are placed from the current ClientSize, so callers set it first. For 330 by
            // 100 they sit at y = 67, at x = 162 and 243.
            int y = dialog.ClientSize.Height - 33;
            Button okButton = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(dialog.ClientSize.Width - 168, y, 75, 25) };
            Button cancelButton = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(dialog.ClientSize.Width - 87, y, 75, 25) };
            dialog.Controls.Add(okButton);
            dialog.Controls.Add(cancelButton);
            dialog.AcceptButton = okButton;
            dialog.CancelButton = cancelButton;
            return okButton;
        }

        public string valueText { get { return m_value.Text; } }
        /// <summary>
        /// Closing the window from its title bar gives DialogResult.Cancel, so ok is false then
        /// too.
        /// </summary>
        public bool ok { get { return this.DialogResult == DialogResult.OK; } }
    }
}
