// The host's part, and no more: loads goat.gha, places the component in a document with two sliders
// and an objective, draws it, shows its tooltips and double-clicks it.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using GalapagosComponents;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

/// <summary>
/// Unlike the tests' sliders, these two stay out of the document until Main adds them below. Their
/// Value keeps its default of 0, so the objective starts at (0-1)^2 + (0+2)^2 = 5.
/// </summary>
class Program
{
    static GH_NumberSlider slider(string name)
    {
        GH_NumberSlider s = new GH_NumberSlider { NickName = name };
        s.Slider.Minimum = -5;
        s.Slider.Maximum = 5;
        return s;
    }

    static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        // The folder holding goat.gha joins the host's plug-in folders before the library loads,
        // so the component can find its own installation among them.
        Folders.AssemblyFolders.Add(new GH_AssemblyFolderInfo(folder));
        Type[] types = Assembly.LoadFrom(Path.Combine(folder, "goat.gha")).GetTypes();
        // Both classes are found by base type, not by name. First throws if goat.gha holds no such
        // subclass.
        GH_AssemblyInfo info = (GH_AssemblyInfo)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
        Console.WriteLine(info.Name + " " + info.Version + ": " + info.Description);

        GH_Document document = new GH_Document();
        GH_NumberSlider x = slider("x"), y = slider("y");
        Param_Number objective = new Param_Number();
        // The objective is read from the sliders at each solution. Its minimum, 0, lies at x = 1,
        // y = -2.
        objective.Expression = () => new object[] { Math.Pow((double)x.Slider.Value - 1, 2) + Math.Pow((double)y.Slider.Value + 2, 2) };
        GalapagosObject component = (GalapagosObject)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(GalapagosObject))));
        // Wiring is only by InstanceGuid. The component finds these ids in its document, so all
        // four objects must be added to the same GH_Document.
        component.Inputs.Add(x.InstanceGuid);
        component.Inputs.Add(y.InstanceGuid);
        component.Output = objective.InstanceGuid;
        document.AddObject(x, false);
        document.AddObject(y, false);
        document.AddObject(objective, false);
        // Only this last AddObject asks for a solution, once everything the component refers to is
        // in place.
        document.AddObject(component, true);

        GH_Canvas canvas = new GH_Canvas();
        GalapagosObjectAttributes attributes = component.Attributes;
        attributes.Pivot = new PointF(10, 10);
        // Layout has to come before Render. Drawn after its layout expired, the capsule comes out
        // light grey instead of blue.
        canvas.Layout(attributes);
        using (Bitmap bitmap = new Bitmap(170, 84))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                canvas.Render(attributes, graphics);
            }
            bitmap.Save("goat.png");
        }

        // Each tooltip is asked for one pixel inside a box's top-left corner, so the point lies
        // within that box rather than on its edge.
        foreach (RectangleF box in new[] { attributes.GeneBox, attributes.FitnessBox, attributes.GalapagosBox })
        {
            GH_TooltipDisplayEventArgs tooltip = new GH_TooltipDisplayEventArgs();
            attributes.SetupTooltip(new PointF(box.X + 1, box.Y + 1), tooltip);
            Console.WriteLine(tooltip.Title + ": " + tooltip.Text);
        }

        // The sliders are printed after the double-click returns, so they show where it left them.
        // A finished minimization of this objective leaves about x = 1, y = -2.
        attributes.RespondToMouseDoubleClick(canvas, new GH_CanvasMouseEvent());
        Console.WriteLine("x = " + x.Slider.Value + ", y = " + y.Slider.Value);
    }
}
