/*
 * Gathers separately wired geometry trees into one GeometrySet for NestISO without changing them.
 * Each input is read whole from the parameter's volatile data by GetTree instead of through DA, so
 * the trees keep their own branch paths. Only Sheets is required. When it is empty, the solve ends
 * with a warning and no outputs.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using cyrolor.DataModels;
using cyrolor.Types;
using cyrolor.Params;

namespace cyrolor.Components.Generate
{
    public class GeometryCollectorComponent : GH_Component
    {
        public GeometryCollectorComponent()
            : base("Geometry Collector", "GeoColl",
                "Collect nesting geometry into a single GeometrySet for NestISO",
                "TalvidorRobot", "04 Generate") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddRectangleParameter("Sheets", "Sh", "Nesting sheet rectangles (tree: branches=sheets)", GH_ParamAccess.tree);
            pManager.AddCurveParameter("CutLines", "CL", "Cut lines/curves per sheet (tree). Lines → saw, Curves → route/5axis", GH_ParamAccess.tree);
            pManager.AddCurveParameter("BottomCutLines", "BCL", "Bottom-face cut lines/curves per sheet (tree, pair with CutLines. Unconnected = vertical saw cut)", GH_ParamAccess.tree);
            pManager.AddCurveParameter("RouteCurves", "RC", "Routing curves per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddPointParameter("DrillPoints", "DP", "Drill positions per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddVectorParameter("DrillNormals", "DN", "Drill normals per point (tree, default vertical)", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Surfaces", "Srf", "Pocket surfaces per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddCircleParameter("TopCircles", "TC", "Top-face circles per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddCircleParameter("BottomCircles", "BC", "Bottom-face circles per sheet (tree)", GH_ParamAccess.tree);
            pManager.AddPointParameter("PadPositions", "PP", "Suction pad positions per sheet (tree: up to 32 points per branch, rail-major order: R1P1..R1P4, R2P1..R2P4, ..., R8P1..R8P4)", GH_ParamAccess.tree);

            // Indices 1 to 9 cover every input except Sheets at index 0, which stays required.
            for (int i = 1; i <= 9; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GeometrySet(), "GeometrySet", "Geo", "Collected geometry set", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Geometry summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            // All ten trees are read before the sheet check; unconnected inputs come back as empty
            // structures, so no field of the set is null.
            var geoSet = new GeometrySet
            {
                Sheets        = GetTree<GH_Rectangle>(0),
                CutLines      = GetTree<GH_Curve>(1),
                BottomCutLines = GetTree<GH_Curve>(2),
                RouteCurves   = GetTree<GH_Curve>(3),
                DrillPoints   = GetTree<GH_Point>(4),
                DrillNormals  = GetTree<GH_Vector>(5),
                Surfaces      = GetTree<GH_Brep>(6),
                TopCircles    = GetTree<GH_Circle>(7),
                BottomCircles = GetTree<GH_Circle>(8),
                PadPositions  = GetTree<GH_Point>(9)
            };

            // Sheets must contain at least one branch; otherwise neither output is set.
            if (geoSet.Sheets.PathCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sheet rectangles provided");
                return;
            }

            DA.SetData(0, new GH_GeometrySet(geoSet));
            DA.SetData(1, geoSet.GetSummary());
        }

        /// <summary>
        /// Reads the whole tree of an input, not the per-iteration slice DA would give. It returns
        /// an empty structure when the input has no data, or when its volatile data is not a
        /// GH_Structure&lt;T&gt; of the requested goo type. Otherwise it returns the parameter's
        /// own structure instance, so changing the result downstream changes that parameter's data.
        /// Example: an unconnected DrillNormals input has a VolatileDataCount of 0 and yields an
        /// empty tree.
        /// </summary>
        private GH_Structure<T> GetTree<T>(int index) where T : IGH_Goo
        {
            var param = Params.Input[index];
            if (param.VolatileDataCount == 0) return new GH_Structure<T>();
            return param.VolatileData as GH_Structure<T> ?? new GH_Structure<T>();
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-geocollector.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }
        /// <summary>
        /// Saved definitions identify the component by this GUID, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-e5f6-7890-abcd-200000000002");
    }
}
