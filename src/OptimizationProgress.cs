/*
 * Offers a fixed dialog with a label and a Cancel button. Cancel closes nothing: it only sets the
 * public cancelNLopt flag, which the code doing the optimization has to read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace goat
{
    // shown while nlopt runs; Cancel asks the run to stop with the best solution so far
    public class OptimizationProgress : Form
    {
        public bool cancelNLopt = false;

        public OptimizationProgress()
        {
            this.Text = "goat - Optimization running";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.ClientSize = new Size(330, 90);

            this.Controls.Add(new Label { Text = "The optimization is running. Cancel stops it and keeps the best solution found so far.", Bounds = new Rectangle(12, 12, 306, 40) });
            Button cancelButton = new Button { Name = "cancel", Text = "Cancel", Bounds = new Rectangle(243, 55, 75, 25) };
            // Nothing in this form sets the flag back to false.
            cancelButton.Click += (sender, e) => { cancelNLopt = true; };
            this.Controls.Add(cancelButton);
        }
    }
}
