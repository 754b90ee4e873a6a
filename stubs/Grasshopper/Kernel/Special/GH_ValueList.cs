// Stand-in for Grasshopper's value list (Grasshopper.Kernel.Special): a parameter whose data is
// the value of each selected item.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { DropDown, CheckList, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The item's expression evaluated: quoted text, a number, or the text itself.</summary>
        public IGH_Goo Value
        {
            get
            {
                var e = Expression.Trim();
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                // This stub reads only quoted text and plain invariant numbers. Grasshopper
                // evaluates the expression with its parser, so arithmetic such as 2+3 gives 5
                // there but text here.
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new GH_Number(d);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.list) { }

        public override System.Guid ComponentGuid => GetType().GUID;

        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();

        public override void CollectData()
        {
            m_data.Clear();
            foreach (var item in SelectedItems) m_data.Append(item.Value, new GH_Path(0));
        }
    }
}
