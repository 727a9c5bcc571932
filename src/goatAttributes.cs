/*
 * Customizes how the goat component looks and responds on the Grasshopper canvas, building on the
 * Galapagos component's attributes. A double-click is passed to the owning goat's
 * processDoubleClick. Tooltips from the base class are relabelled by their title, so the genome
 * and fitness docks read as Variables and Objective. A capsule inset within the bounds is created
 * in PrepareForRender, drawn with labels and a 24-pixel icon in Render, and released in
 * ExpireLayout, so it is rebuilt whenever the layout changes.
 */
using System;
using Grasshopper.Kernel;
using GalapagosComponents;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace goat
{
    public class goatAttributes : GalapagosObjectAttributes
    {
        /// <summary>
        /// Shared by PrepareForRender, Render and ExpireLayout; it is null before the first prepare
        /// pass and after each layout expiry, which Render checks before drawing.
        /// </summary>
        private GH_Capsule m_my_capsule;


        /// <summary>
        /// Takes a goat rather than any component, which the double-click handler relies on when it
        /// casts Owner back to goat.
        /// </summary>
        public goatAttributes(goat owner) : base(owner)
        {

        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            (Owner as goat).processDoubleClick();
            // Reports the event as consumed, so the canvas does not process the double-click any
            // further.
            return GH_ObjectResponse.Handled;
        }

        public override void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs tooltip)
        {
            // The base fills in its own title first. The comparisons below are case-sensitive
            // (ignoreCase is false), and any other title, such as the component body's, gets the
            // general text.
            base.SetupTooltip(canvasPoint, tooltip);

            if (string.Compare(tooltip.Title, "Galapagos Genetic Input", false) == 0)
            {
                tooltip.Title = "Variables";
                tooltip.Text = "Reference the sliders that are the variables (unknowns) of your optimization problem";
                tooltip.Description = "The value of your optimization problem's objective function depends on variables, the unknowns. Connect an arbitrary number of number sliders and gene pools as the variables of your optimization problem.\n\nThe inputs' bounds are the bounds of the variables. After optimization, the number sliders and gene pools (variables) are set to the optimal position.\n\nIn Galapagos, the variables are called genomes.";
            }
            else if (string.Compare(tooltip.Title, "Galapagos Fitness Input", false) == 0)
            {
                tooltip.Title = "Objective";
                tooltip.Text = "Connect the value to optimize (the objective of your optimization problem)";
                tooltip.Description = "The objective's value depends on our variable (number sliders, gene pools), and by changing the variables, we seek the objective's optimal value.\n\nThe objective's value shall be a single Number Parameter, that yields a single value for any configuration of the variable number sliders.\n\nIf this dock is not connected, the user is prompted for the objective's value to the current configuration of input variables.\n\nIn Galapagos, the objective's value is called fitness.";
            }
            else
            {
                tooltip.Title = "goat - Gradient-free OptimizATion";
                tooltip.Text = "Optimize a value based on number sliders";
                tooltip.Description = "goat implements deterministic local and global gradient-free optimization for Grasshopper. Double-click to configure and start the optimization.";
            }
        }

        protected override void PrepareForRender(GH_Canvas iCanvas)
        {
            base.PrepareForRender(iCanvas);

            RectangleF b = this.Bounds;
            // Shrinks the rectangle by 10 pixels on each side around the same centre; for example,
            // 200 by 100 bounds give a 180 by 80 capsule.
            b.Inflate(-10, -10);

            // Each prepare pass builds a new capsule, so the previous one is disposed before it is
            // replaced.
            if (m_my_capsule != null)
                m_my_capsule.Dispose();
            m_my_capsule = GH_Capsule.CreateCapsule(b, GH_Palette.Blue, 3, 6);
            m_my_capsule.Font = GH_FontServer.Large;
            m_my_capsule.TextOrientation = Grasshopper.GUI.Canvas.GH_Orientation.horizontal_center;
        }

        protected override void Render(GH_Canvas iCanvas, Graphics graphics, GH_CanvasChannel iChannel)
        {
            base.Render(iCanvas, graphics, iChannel);

            // Drawn on the Objects channel after the base body, so it stays on top of it.
            if (iChannel == GH_CanvasChannel.Objects)
            {
                if (m_my_capsule != null)
                {
                    m_my_capsule.Render(graphics, this.Selected, false, false);

                    StringFormat sf = new StringFormat();
                    sf.Alignment = StringAlignment.Near;
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;

                    graphics.DrawString("Variables", GH_FontServer.Standard, Brushes.Black, base.GeneBox, sf);
                    graphics.DrawString("Objective", GH_FontServer.Standard, Brushes.Black, base.FitnessBox, sf);
                    sf.Dispose();


                    //draw icon on top of capsule
                    RectangleF galbox = this.GalapagosBox;
                    // Centre of the GalapagosBox, floored to whole pixels; for example, Left 40
                    // and Right 71 give 55.5, which floors to 55.
                    int iconloc_x = Convert.ToInt32(Math.Floor(0.5f * (galbox.Left + galbox.Right)));
                    int iconloc_y = Convert.ToInt32(Math.Floor(0.5f * (galbox.Top + galbox.Bottom)));

                    Image icon = Owner.Icon_24x24;
                    checked
                    {
                        // Offsetting by half of 24 centres the icon on that point. The checked
                        // block makes the subtraction throw on overflow instead of wrapping.
                        Rectangle irec = new Rectangle(iconloc_x - 12, iconloc_y - 12, 24, 24);
                    
                        graphics.DrawImage(icon, irec);
                    }

                }
            }
        }

        public override void ExpireLayout()
        {
            // Dropping the capsule here makes PrepareForRender build a new one from the updated
            // bounds.
            if (m_my_capsule != null)
                m_my_capsule.Dispose();
            m_my_capsule = null;
            base.ExpireLayout();
        }
    }
}
