// Stand-in for Grasshopper's kernel enums.
namespace Grasshopper.Kernel
{
    /// <summary>How a parameter hands its data to SolveInstance.</summary>
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    /// <summary>Where an object shows on its toolbar panel; hidden objects are not shown.</summary>
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }
}
