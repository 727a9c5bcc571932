/*
 * Loads the embedded icon anew on each access, so every caller gets its own Bitmap.
 */
using System.Drawing;

namespace goat.Properties
{
    internal class Resources
    {
        // blank placeholder art, embedded in goat.gha
        internal static Bitmap grasshopper_goat_icon
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("goat.Properties.grasshopper_goat_icon.png")); }
        }
    }
}
