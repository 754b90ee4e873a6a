// Stand-in for Grasshopper's document objects: GH_DocumentObject (names, exposure, menu),
// GH_ActiveObject (runtime messages), their attributes and GH_AssemblyInfo.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Grasshopper.Kernel
{
    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    /// <summary>Where an object sits on the canvas.</summary>
    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
    }

    public class GH_Attributes : IGH_Attributes
    {
        public PointF Pivot { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        void ExpireSolution(bool recompute);
        GH_Document OnPingDocument();
    }

    /// <summary>An object that can sit on a Grasshopper canvas.</summary>
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            CreateAttributes();
        }

        protected GH_DocumentObject(IGH_InstanceDescription tag)
            : this(tag.Name, tag.NickName, tag.Description, tag.Category, tag.SubCategory) { }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes { get; private set; }
        /// <summary>
        /// Attributes here hold only a pivot. Grasshopper's attributes also lay out, hit-test and
        /// render the object on the canvas.
        /// </summary>
        public virtual void CreateAttributes() => Attributes = new GH_Attributes();

        internal GH_Document Document { get; set; }
        public GH_Document OnPingDocument() => Document;

        /// <summary>Recomputes the document when asked to; an expired object solves on the next solution.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            // Nothing is marked expired here. Grasshopper expires this object and the objects
            // downstream of it. The solution that follows here recomputes every component either
            // way, and with false nothing happens.
            if (recompute) Document?.NewSolution(false);
        }

        /// <summary>Fills the object's context menu; true when the menu is to be shown.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());
    }

    /// <summary>A document object that takes part in solutions and reports runtime messages.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages =
            new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        protected GH_ActiveObject(IGH_InstanceDescription tag) : base(tag) { }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) =>
            m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public void ClearRuntimeMessages() => m_messages.Clear();
    }

    /// <summary>Describes a plug-in assembly to Grasshopper.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string AssemblyVersion => string.Empty;
    }
}
