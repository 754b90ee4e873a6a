// Stand-in for KUKA|prc's Grasshopper goo (KUKAprcGH.PRC_IOClasses): a command as Grasshopper data.
using Grasshopper.Kernel.Types;
using KUKAprcCore.PRC_Classes;

namespace KUKAprcGH.PRC_IOClasses
{
    public class GH_PRC_CommandData : GH_Goo<PRC_CommandData>
    {
        public GH_PRC_CommandData() { }
        public GH_PRC_CommandData(PRC_CommandData command) : base(command) { }

        public override bool IsValid => m_value != null;
        public override string TypeName => "PRC_CommandData";
        public override string TypeDescription => "A KUKA|prc command";
        public override IGH_Goo Duplicate() => new GH_PRC_CommandData(m_value);
        public override string ToString() => m_value?.ToString() ?? "Null command";
    }
}
