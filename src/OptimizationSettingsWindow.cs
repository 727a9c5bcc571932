/*
 * Collects the settings of one optimization run and hands them back through getter methods. The
 * constructor builds the algorithm list, the minimize/maximize choice and four stopping-criterion
 * rows. okButton_Click parses the text of each checked criterion into m_value and closes with OK
 * only when all of them parse. OnVisibleChanged clears ok each time the window appears, so a
 * caller that shows the same window again reads only the latest answer. The choices themselves
 * persist between showings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace goat
{
    // settings of an optimization run: algorithm, minimize or maximize, stopping criteria
    public class OptimizationSettingsWindow : Form
    {
        /// <summary>
        /// Parallel to the names passed to the constructor: entry i of names is the label for
        /// m_algorithms[i].
        /// </summary>
        private goat.nlopt_algorithm[] m_algorithms;
        private ComboBox m_algorithm;
        private RadioButton m_minimize;
        private RadioButton m_maximize;
        // stopping criteria: relative change of the objective, relative change of the variables, stopping value, maximal time
        private CheckBox[] m_stopBy = new CheckBox[4];
        private TextBox[] m_valueText = new TextBox[4];
        /// <summary>
        /// Filled only by okButton_Click. An unchecked criterion is not parsed and keeps whatever
        /// value it had before.
        /// </summary>
        private double[] m_value = new double[4];

        public OptimizationSettingsWindow(string[] names, goat.nlopt_algorithm[] algorithms, goat.nlopt_algorithm selected)
        {
            m_algorithms = algorithms;
            this.Text = "goat - Optimization settings";
            this.ClientSize = new Size(430, 250);

            this.Controls.Add(new Label { Text = "Algorithm", Bounds = new Rectangle(12, 15, 100, 20) });
            m_algorithm = new ComboBox { Name = "algorithm", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(120, 12, 298, 21) };
            m_algorithm.Items.AddRange(names);
            // IndexOf gives -1 when selected is not in algorithms, and -1 leaves no item selected.
            m_algorithm.SelectedIndex = Array.IndexOf(algorithms, selected);
            m_minimize = new RadioButton { Name = "minimize", Text = "Minimize", Checked = true, Bounds = new Rectangle(120, 45, 100, 20) };
            m_maximize = new RadioButton { Name = "maximize", Text = "Maximize", Bounds = new Rectangle(230, 45, 100, 20) };
            this.Controls.AddRange(new Control[] { m_algorithm, m_minimize, m_maximize });

            addStoppingCriterion(0, "Relative change of the objective below", "0.0001", true);
            addStoppingCriterion(1, "Relative change of the variables below", "0.0001", true);
            addStoppingCriterion(2, "Objective reaches the value", "0", false);
            addStoppingCriterion(3, "Running time exceeds (seconds)", "60", true);

            // makeDialog places its buttons from ClientSize, so it has to run after ClientSize is
            // set. Cancel closes with DialogResult.Cancel and leaves ok false.
            Button okButton = enter_objective.makeDialog(this);
            okButton.DialogResult = DialogResult.None; // OK only once the values are numbers
            okButton.Click += okButton_Click;
        }

        private void addStoppingCriterion(int i, string text, string value, bool on)
        {
            // Rows start at y = 80 and step by 30, so criterion 3 lands at y = 170.
            m_stopBy[i] = new CheckBox { Name = "stopBy" + i, Text = text, Checked = on, Bounds = new Rectangle(12, 80 + 30 * i, 300, 20) };
            m_valueText[i] = new TextBox { Name = "value" + i, Text = value, Bounds = new Rectangle(318, 80 + 30 * i, 100, 20) };
            this.Controls.Add(m_stopBy[i]);
            this.Controls.Add(m_valueText[i]);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < 4; i++)
            {
                // The && keeps TryParse from running for unchecked rows, so any text is accepted
                // there. TryParse uses the current culture's number format.
                if (m_stopBy[i].Checked && !double.TryParse(m_valueText[i].Text, out m_value[i]))
                {
                    MessageBox.Show("\"" + m_valueText[i].Text + "\" is not a number. Please correct the value of \"" + m_stopBy[i].Text + "\".", "goat - Error");
                    // Returning leaves DialogResult at None, so the window stays open for the
                    // value to be corrected.
                    return;
                }
            }
            ok = true;
            this.DialogResult = DialogResult.OK;
        }

        // true only after OK since the window was last shown; the window is shown again on each double-click
        public bool ok = false;

        protected override void OnVisibleChanged(EventArgs e)
        {
            // ok is reset on showing rather than on closing, so the value read after ShowDialog
            // returns is still the one just chosen.
            if (this.Visible)
                ok = false;
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// With no item selected, SelectedIndex is -1 and this indexing throws.
        /// </summary>
        public goat.nlopt_algorithm getAlgorithm() { return m_algorithms[m_algorithm.SelectedIndex]; }
        public bool minimize() { return m_minimize.Checked; }
        public bool maximize() { return m_maximize.Checked; }
        public bool stopByFTolRel() { return m_stopBy[0].Checked; }
        /// <summary>
        /// The get methods return the value parsed at the last OK, not the text now in the box.
        /// </summary>
        public double getFTolRel() { return m_value[0]; }
        public bool stopByXTolRel() { return m_stopBy[1].Checked; }
        public double getXTolRel() { return m_value[1]; }
        public bool stopByStopVal() { return m_stopBy[2].Checked; }
        public double getStopVal() { return m_value[2]; }
        public bool stopByMaxTime() { return m_stopBy[3].Checked; }
        public double getMaxTime() { return m_value[3]; }
    }
}
