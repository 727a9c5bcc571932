/*
 * Checks the component outside an optimization run. It checks that placing it creates its
 * attributes, that it finds the folder it was loaded from, and that the library info and icon
 * load. It also checks that tooltips name each dock and that the capsule is drawn only with a
 * current layout. Each test places the component in the document Host builds.
 */
using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Xunit;

namespace goat.Tests
{
    public class ComponentTests : Host
    {
        [Fact]
        public void placedComponentCreatesItsAttributesAndFindsItsInstallation()
        {
            Assert.IsType<goatAttributes>(place(Guid.Empty).Attributes);
            // Host registers Folder with its trailing separator trimmed, so the component is
            // expected to return exactly that form.
            Assert.Equal(Folder, goat.findMyInstallationDirectory());
        }

        [Fact]
        public void libraryInfoAndIconLoad()
        {
            goatAssemblyInfo info = new goatAssemblyInfo();
            Assert.Equal("goat", info.Name);
            Assert.Equal(new Size(24, 24), info.Icon.Size);
        }

        [Fact]
        public void tooltipsNameTheDocksAndTheComponent()
        {
            var attributes = place(Objective.InstanceGuid, X.InstanceGuid).Attributes;
            new GH_Canvas().Layout(attributes);
            string[] titles = new string[3];
            RectangleF[] boxes = { attributes.GeneBox, attributes.FitnessBox, attributes.GalapagosBox };
            for (int i = 0; i < 3; i++)
            {
                GH_TooltipDisplayEventArgs tooltip = new GH_TooltipDisplayEventArgs();
                attributes.SetupTooltip(new PointF(boxes[i].X + 1, boxes[i].Y + 1), tooltip);
                titles[i] = tooltip.Title;
            }
            Assert.Equal(new[] { "Variables", "Objective", "goat - Gradient-free OptimizATion" }, titles);
        }

        [Fact]
        public void capsuleAndIconAreDrawnOnlyAfterLayout()
        {
            var attributes = place(Objective.InstanceGuid, X.InstanceGuid).Attributes;
            GH_Canvas canvas = new GH_Canvas();
            canvas.Layout(attributes);
            RectangleF galapagos = attributes.GalapagosBox;
            // The point 2 pixels inside the box's corner falls on the capsule. The centre falls on
            // the icon, which the test expects to stay white.
            Point centre = new Point((int)(galapagos.Left + galapagos.Right) / 2, (int)(galapagos.Top + galapagos.Bottom) / 2);
            Point capsule = new Point((int)galapagos.Left + 2, (int)galapagos.Top + 2);

            Bitmap drawn = draw(canvas, attributes);
            Assert.Equal(Color.RoyalBlue.ToArgb(), drawn.GetPixel(capsule.X, capsule.Y).ToArgb());
            Assert.Equal(Color.White.ToArgb(), drawn.GetPixel(centre.X, centre.Y).ToArgb());

            attributes.ExpireLayout();
            // After ExpireLayout the same pixel is expected light grey instead of RoyalBlue, so a
            // redraw without a new Layout must not paint the capsule.
            Assert.Equal(Color.LightGray.ToArgb(), draw(canvas, attributes).GetPixel(capsule.X, capsule.Y).ToArgb());
        }

        private static Bitmap draw(GH_Canvas canvas, GalapagosComponents.GalapagosObjectAttributes attributes)
        {
            Bitmap bitmap = new Bitmap(200, 100);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                canvas.Render(attributes, graphics);
            return bitmap;
        }
    }
}
