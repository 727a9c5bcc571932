// Stand-in for Rhino (a CAD system, not rebuilt here): only what goat calls.
using System.Windows.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        // lets pending window messages run
        public static void Wait()
        {
            Application.DoEvents();
        }
    }
}
