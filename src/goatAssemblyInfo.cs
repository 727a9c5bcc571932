using System;
using Grasshopper.Kernel;
using System.Drawing;

namespace goat
{
    public class goatAssemblyInfo : GH_AssemblyInfo
    {
        public override string Description
        {
            get { return "goat implements deterministic local and global gradient-free optimization for Grasshopper."; }
        }
        public override Bitmap Icon
        {
            get { return Properties.Resources.grasshopper_goat_icon; }
        }

        public override GH_LibraryLicense License
        {
            get { return GH_LibraryLicense.opensource; }
        }

        public override string Name
        {
            get { return goat.PARAM_component_name; }
        }

        public override string Version
        {
            get { return goat.PARAM_component_version; }
        }
        public override Guid Id
        {
            get { return new Guid("{fa8df427-9a40-49b9-9f95-7b0b53275163}"); }
        }

        public override string AuthorName
        {
            get { return "Jane Doe, John Roe, Alex Poe"; }
        }

        public override string AuthorContact
        {
            get { return "contact@maker.example"; }
        }
    }
}
