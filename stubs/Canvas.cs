// Stand-in for the host's canvas (Grasshopper's GUI, not rebuilt here): it lays an object out
// and draws it channel by channel into a Graphics, as the host does.
using System;
using System.Drawing;
using GalapagosComponents;

namespace Grasshopper.GUI
{
    public class GH_TooltipDisplayEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }

    public class GH_CanvasMouseEvent : EventArgs
    {
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay }

    public enum GH_Palette { Normal, Blue }

    public enum GH_Orientation { horizontal_near, horizontal_center, horizontal_far }

    public class GH_Canvas
    {
        // after the object's layout expired: new bounds, then the object prepares its drawing
        public void Layout(GalapagosObjectAttributes attributes)
        {
            attributes.PerformLayout();
            attributes.PrepareForRender(this);
        }

        public void Render(GalapagosObjectAttributes attributes, Graphics graphics)
        {
            foreach (GH_CanvasChannel channel in Enum.GetValues(typeof(GH_CanvasChannel)))
                attributes.Render(this, graphics, channel);
        }
    }

    public class GH_Capsule : IDisposable
    {
        private RectangleF m_box;
        private GH_Palette m_palette;

        public Font Font { get; set; }
        public GH_Orientation TextOrientation { get; set; }

        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int radius, int highlight)
        {
            return new GH_Capsule { m_box = box, m_palette = palette };
        }

        public void Render(Graphics graphics, bool selected, bool locked, bool hidden)
        {
            using (Brush brush = new SolidBrush(m_palette == GH_Palette.Blue ? Color.RoyalBlue : Color.Gray))
                graphics.FillRectangle(brush, m_box);
            graphics.DrawRectangle(Pens.Black, Rectangle.Round(m_box));
        }

        // the stand-in holds no graphics resources of its own
        public void Dispose()
        {
        }
    }
}
