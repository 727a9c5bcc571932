/*
 * Calls runOptimization against the document Host builds, answering its windows from a handler
 * given to answer. defaults accepts the settings window unchanged and closes every other window
 * except the progress form, so each message and result summary is recorded and dismissed. Tests
 * then check the last summary and where the variables were left, which for f is x = 1, y = -2.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using GalapagosComponents;
using Grasshopper.GUI.Base;
using Xunit;

namespace goat.Tests
{
    // runs behind the licence check, as processDoubleClick does after it passed
    public class OptimizationTests : Host
    {
        const string succeeded = "goat - Result summary: The optimization succeeded";
        const string userStop = "goat - Result summary: The optimization was requested to stop on user request. The best solution found so far is returned as final solution.";

        private List<string> run(GalapagosObject component, Action<Form> respond)
        {
            return answer(((goat)component).runOptimization, respond);
        }

        // OK in the settings window, closing the other windows
        private static void defaults(Form form)
        {
            // The progress form is left alone, and a run ends early only when a test presses its
            // Cancel.
            if (form is OptimizationSettingsWindow)
                click(form, "ok");
            else if (!(form is OptimizationProgress))
                form.Close();
        }

        [Fact]
        public void cobylaLeavesTheSlidersAtTheOptimum()
        {
            List<string> said = run(place(Objective.InstanceGuid, X.InstanceGuid, Y.InstanceGuid), defaults);
            Assert.StartsWith(succeeded, said[said.Count - 1]);
            // Precision 2 asks only for agreement after rounding to two decimals, since the run
            // stops on the relative tolerances of 0.0001.
            Assert.Equal(1, (double)X.Slider.Value, 2);
            Assert.Equal(-2, (double)Y.Slider.Value, 2);
        }

        [Fact]
        public void maximizingMovesGenePoolsAndTheChoiceStays()
        {
            GalapagosGeneListObject genes = new GalapagosGeneListObject(2) { Minimum = -5, Maximum = 5 };
            Document.AddObject(genes, false);
            // Negating f makes its minimum at (1, -2) a maximum of 0, so Maximize must reach the
            // same point.
            Objective.Expression = () => new object[] { -f((double)genes.get_Value(0), (double)genes.get_Value(1)) };
            GalapagosObject component = place(Objective.InstanceGuid, genes.InstanceGuid);
            List<string> said = run(component, form =>
            {
                if (form is OptimizationSettingsWindow)
                    ((RadioButton)form.Controls.Find("maximize", false)[0]).Checked = true;
                defaults(form);
            });
            Assert.StartsWith(succeeded, said[said.Count - 1]);
            Assert.Equal(1, (double)genes.get_Value(0), 2);
            Assert.Equal(-2, (double)genes.get_Value(1), 2);

            // the next double-click shows the same choices; closing the window runs nothing
            bool maximize = false;
            // Closing the settings window leaves ok false, so it is the only window recorded and
            // nothing runs.
            said = run(component, form =>
            {
                if (form is OptimizationSettingsWindow)
                {
                    maximize = ((RadioButton)form.Controls.Find("maximize", false)[0]).Checked;
                    form.Close();
                }
                else
                    defaults(form);
            });
            Assert.True(maximize);
            Assert.Single(said);
        }

        [Fact]
        public void cancelEndsWithTheUserStopSummary()
        {
            // Each evaluation sleeps 30 ms, longer than answer's 20 ms timer interval, so the
            // progress form can be found and cancelled mid-run.
            Objective.Expression = () => { Thread.Sleep(30); return new object[] { f((double)X.Slider.Value, 0) }; };
            List<string> said = run(place(Objective.InstanceGuid, X.InstanceGuid), form =>
            {
                if (form is OptimizationProgress)
                    click(form, "cancel");
                defaults(form);
            });
            Assert.Equal(userStop, said[said.Count - 1]);
        }

        [Fact]
        public void maximalTimeMustBeANumberAndEndsTheRun()
        {
            int shown = 0;
            List<string> said = run(place(Objective.InstanceGuid, X.InstanceGuid), form =>
            {
                // The first showing gets text that fails to parse, so OK keeps the window open
                // behind an error box. Once that box closes, the window is answered again with 0
                // seconds, which ends the run by time.
                if (form is OptimizationSettingsWindow)
                    set(form, "value3", shown++ == 0 ? "soon" : "0");
                defaults(form);
            });
            Assert.Equal(2, shown);
            Assert.Equal("goat - Error: \"soon\" is not a number. Please correct the value of \"Running time exceeds (seconds)\".", said[1]);
            Assert.Equal("goat - Result summary: The optimization succeeded and stopped, as the configured maximal running time was exceeded.", said[said.Count - 1]);
        }

        [Fact]
        public void connectionErrorsStopTheRunWithTheirMessage()
        {
            // In each run below, the settings window is recorded first and the error box follows
            // it as said[1].
            X.Slider.Type = GH_SliderAccuracy.Integer;
            Assert.Equal("goat - Error: We support only floating point input number sliders. Please check your input components.",
                run(place(Objective.InstanceGuid, X.InstanceGuid), defaults)[1]);
            // The objective parameter wired as a variable is neither a slider nor a gene pool.
            Assert.Equal("goat - Error: Input object (variable) is not a number slider or gene pool. Please check your input components.",
                run(place(Objective.InstanceGuid, Objective.InstanceGuid), defaults)[1]);
            // A fresh Guid matches no object in the document.
            Assert.Equal("goat - Error: The Variables connections to the goat component are inconsistent. This error typically occurs after removing one or more connected number sliders. Please consider deleting and setting up all Variables connections again.",
                run(place(Objective.InstanceGuid, Guid.NewGuid()), defaults)[1]);

            // Y is wired so that X, still an Integer slider, does not raise the first error again.
            Objective.Expression = () => new object[] { 1.0, 2.0 };
            List<string> said = run(place(Objective.InstanceGuid, Y.InstanceGuid), defaults);
            Assert.Contains("goat - Error: Please make sure that you provide a single valued objective value for any possible variable configuration: VolatileDataCount is not one as expected, but 2.", said);
            Assert.Equal("goat - Result summary: The optimization was aborted because of an error.", said[said.Count - 1]);
        }

        [Fact]
        public void typedObjectiveValuesDriveTheRun()
        {
            int asked = 0;
            // With Guid.Empty as the objective, the test expects each value to be asked through
            // enter_objective.
            List<string> said = run(place(Guid.Empty, X.InstanceGuid, Y.InstanceGuid), form =>
            {
                // ToString("R") round-trips the double, so the typed value equals f at the current
                // sliders.
                if (form is enter_objective)
                {
                    // a text that is not a number is asked again
                    set(form, "value", asked++ == 0 ? "low" : f((double)X.Slider.Value, (double)Y.Slider.Value).ToString("R"));
                    click(form, "ok");
                }
                defaults(form);
            });
            Assert.True(asked > 2);
            Assert.StartsWith(succeeded, said[said.Count - 1]);
            Assert.Equal(1, (double)X.Slider.Value, 2);
            Assert.Equal(-2, (double)Y.Slider.Value, 2);
        }

        [Fact]
        public void closingTheObjectiveWindowStopsTheRun()
        {
            // Closing the objective window ends the run as a user stop. Its recorded message is
            // empty, since enter_objective has no control named message.
            List<string> said = run(place(Guid.Empty, X.InstanceGuid), defaults);
            Assert.Equal("goat - Objective: ", said[said.Count - 2]);
            Assert.Equal(userStop, said[said.Count - 1]);
        }
    }
}
