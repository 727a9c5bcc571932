using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalapagosComponents;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace goat.Tests
{
    // Does the host's part for the tests: goat.gha is loaded by path, as the host does,
    // from the folder the host searches; windows are answered from a timer.
    public abstract class Host
    {
        protected static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        static Host()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == "goat" ? Assembly.LoadFrom(Path.Combine(Folder, "goat.gha")) : null;
            Folders.AssemblyFolders.Add(new GH_AssemblyFolderInfo(Folder));
        }

        protected GH_Document Document = new GH_Document();
        protected GH_NumberSlider X, Y;
        protected Param_Number Objective = new Param_Number();

        // the example's document: sliders x and y in [-5, 5] at 0, objective (x-1)^2 + (y+2)^2
        protected Host()
        {
            X = slider();
            Y = slider();
            Objective.Expression = () => new object[] { f((double)X.Slider.Value, (double)Y.Slider.Value) };
            Document.AddObject(Objective, false);
        }

        protected static double f(double x, double y)
        {
            return Math.Pow(x - 1, 2) + Math.Pow(y + 2, 2);
        }

        protected GH_NumberSlider slider()
        {
            GH_NumberSlider s = new GH_NumberSlider();
            s.Slider.Minimum = -5;
            s.Slider.Maximum = 5;
            Document.AddObject(s, false);
            return s;
        }

        // the component with its Variables and Objective wired
        protected GalapagosObject place(Guid objective, params Guid[] variables)
        {
            GalapagosObject component = new goat();
            component.Inputs.AddRange(variables);
            component.Output = objective;
            Document.AddObject(component, true);
            return component;
        }

        // Runs action; each window it opens is handed to respond once, newest first.
        // Returns each window's title with its message.
        protected static List<string> answer(Action action, Action<Form> respond)
        {
            List<string> said = new List<string>();
            Form last = null;
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form == null || form == last)
                    return;
                last = form;
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Control[] message = form.Controls.Find("message", false);
                said.Add(form.Text + ": " + (text != null ? text.GetValue(form) : message.Length > 0 ? message[0].Text : ""));
                // answered outside the tick, which may open a window of its own
                form.BeginInvoke(respond, form);
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return said;
        }

        protected static void set(Form form, string name, string text)
        {
            form.Controls.Find(name, true)[0].Text = text;
        }

        protected static void click(Form form, string name)
        {
            ((Button)form.Controls.Find(name, true)[0]).PerformClick();
        }
    }
}
