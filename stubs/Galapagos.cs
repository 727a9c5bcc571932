// Stand-in for Galapagos, the optimizer shipped inside Grasshopper (not rebuilt here): the object with its
// Variables (Inputs) and Objective (Output) connections, its attributes on the canvas, and gene pools.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace GalapagosComponents
{
    public abstract class GalapagosObject : GH_DocumentObject
    {
        protected GalapagosObjectAttributes m_attributes;

        public GalapagosObjectAttributes Attributes { get { return m_attributes; } }
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon { get { return null; } }
        public Bitmap Icon_24x24 { get { return Icon; } }
        // ids of the wired variables and of the wired objective
        public List<Guid> Inputs { get; } = new List<Guid>();
        public Guid Output { get; set; }
    }

    public class GalapagosObjectAttributes
    {
        public GalapagosObjectAttributes(GalapagosObject owner) { Owner = owner; }

        public GalapagosObject Owner { get; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        public RectangleF Bounds { get; private set; }
        public RectangleF GeneBox { get; private set; }
        public RectangleF FitnessBox { get; private set; }
        public RectangleF GalapagosBox { get; private set; }

        internal void PerformLayout()
        {
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 150, 64);
            GeneBox = new RectangleF(Pivot.X + 12, Pivot.Y + 12, 90, 20);
            FitnessBox = new RectangleF(Pivot.X + 12, Pivot.Y + 32, 90, 20);
            GalapagosBox = new RectangleF(Pivot.X + 106, Pivot.Y + 12, 32, 40);
        }

        public virtual void ExpireLayout() { }

        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Returns Ignore here, so a double-click on the component does nothing, unlike
            // Grasshopper, where double-clicking the Galapagos component opens its editor window.
            return GH_ObjectResponse.Ignore;
        }

        public virtual void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs tooltip)
        {
            if (GeneBox.Contains(canvasPoint))
                tooltip.Title = "Galapagos Genetic Input";
            else if (FitnessBox.Contains(canvasPoint))
                tooltip.Title = "Galapagos Fitness Input";
            else
                tooltip.Title = "Galapagos Evolutionary Solver";
        }

        protected internal virtual void PrepareForRender(GH_Canvas canvas) { }

        protected internal virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects)
                return;
            // the body, filled, as the host paints it over what earlier channels drew
            graphics.FillRectangle(Brushes.LightGray, Bounds);
            graphics.DrawRectangle(Pens.Black, Rectangle.Round(Bounds));
        }
    }

    // a gene pool: several genes, each a value between Minimum and Maximum
    public class GalapagosGeneListObject : GH_DocumentObject
    {
        private readonly decimal[] m_values;

        public GalapagosGeneListObject(int count)
        {
            NewInstanceGuid();
            m_values = new decimal[count];
        }

        public int Count { get { return m_values.Length; } }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public decimal get_Value(int index) { return m_values[index]; }
        public void set_Value(int index, decimal value) { m_values[index] = value; }
    }
}
