// Stand-in for the host, Grasshopper inside Rhino (a CAD system that is not rebuilt here):
// only the members that goat, its example and its forms call, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static readonly GH_SettingsServer Settings = new GH_SettingsServer();
    }

    public static class Folders
    {
        // folders the host loads its plug-ins (*.gha) from
        public static List<GH_AssemblyFolderInfo> AssemblyFolders { get; } = new List<GH_AssemblyFolderInfo>();
    }
}

namespace Grasshopper.Kernel
{
    // settings kept by key while the host runs
    public class GH_SettingsServer
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public string GetValue(string key, string defaultValue)
        {
            string value;
            return m_values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public void SetValue(string key, string value)
        {
            m_values[key] = value;
        }
    }

    public class GH_AssemblyFolderInfo
    {
        public GH_AssemblyFolderInfo(string folder) { Folder = folder; }
        public string Folder { get; }
    }

    public enum GH_LibraryLicense { unset, opensource }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name { get { return ""; } }
        public virtual string Description { get { return ""; } }
        public virtual Bitmap Icon { get { return null; } }
        public virtual GH_LibraryLicense License { get { return GH_LibraryLicense.unset; } }
        public virtual string Version { get { return ""; } }
        public virtual Guid Id { get { return Guid.Empty; } }
        public virtual string AuthorName { get { return ""; } }
        public virtual string AuthorContact { get { return ""; } }
    }

    public enum GH_ObjectResponse { Ignore, Handled }

    public enum GH_Conversion { Primary, Secondary, Both }

    public static class GH_Convert
    {
        /// <summary>
        /// Here conversion_level is ignored and only IConvertible data convert. Grasshopper's
        /// GH_Convert also converts its own data types and honours the Primary and Secondary
        /// levels.
        /// </summary>
        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level)
        {
            destination = double.NaN;
            if (!(data is IConvertible))
                return false;
            try
            {
                destination = Convert.ToDouble(data);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public static class Tracing
    {
        public static void Assert(Guid id, string message)
        {
            Console.Error.WriteLine("Assert " + id + ": " + message);
        }
    }

    public static class GH_FontServer
    {
        public static readonly Font Large = new Font(FontFamily.GenericSansSerif, 10f);
        public static readonly Font Standard = new Font(FontFamily.GenericSansSerif, 8f);
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        int VolatileDataCount { get; }
        GH_Structure VolatileData { get; }
    }

    public class GH_Structure
    {
        private readonly IList m_branch;
        public GH_Structure(IList branch) { m_branch = branch; }
        public IList get_Branch(int index) { return index == 0 ? m_branch : null; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        internal GH_Document m_document;

        public Guid InstanceGuid { get; private set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Description { get; set; }

        public void NewInstanceGuid() { InstanceGuid = Guid.NewGuid(); }
        public GH_Document OnPingDocument() { return m_document; }
        public virtual void CreateAttributes() { }
        // recomputes the object's data in a solution
        protected internal virtual void ComputeData() { }

        public void ExpireSolution(bool recompute)
        {
            if (recompute && m_document != null)
                m_document.NewSolution(false);
        }
    }

    public class GH_Document
    {
        private readonly List<GH_DocumentObject> m_objects = new List<GH_DocumentObject>();

        public void AddObject(GH_DocumentObject obj, bool update)
        {
            obj.m_document = this;
            m_objects.Add(obj);
            obj.CreateAttributes();
            if (update)
                NewSolution(false);
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            return m_objects.FirstOrDefault(o => o.InstanceGuid == id);
        }

        public IGH_Param FindParameter(Guid id)
        {
            return FindObject(id, false) as IGH_Param;
        }

        /// <summary>
        /// This stub ignores expireAllObjects and recomputes every object, in the order it was
        /// added. Grasshopper's solver recomputes only expired objects, each after its sources.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            foreach (GH_DocumentObject obj in m_objects)
                obj.ComputeData();
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    // A number parameter; Expression stands in for the components wired before it and gives its values.
    public class Param_Number : GH_DocumentObject, IGH_Param
    {
        private object[] m_data = new object[0];

        public Param_Number() { NewInstanceGuid(); }
        public Func<object[]> Expression { get; set; }
        public int VolatileDataCount { get { return m_data.Length; } }
        public GH_Structure VolatileData { get { return new GH_Structure(m_data); } }

        protected internal override void ComputeData()
        {
            m_data = Expression();
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_DocumentObject
    {
        public GH_NumberSlider() { NewInstanceGuid(); }
        public Grasshopper.GUI.Base.GH_SliderBase Slider { get; } = new Grasshopper.GUI.Base.GH_SliderBase();
    }
}

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer }

    public class GH_SliderBase
    {
        public GH_SliderAccuracy Type { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public decimal Value { get; set; }
    }
}
