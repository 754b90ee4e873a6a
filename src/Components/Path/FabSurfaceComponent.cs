/*
 * Builds one pocket operation from a brep and an endmill tool. It settles the step-over, derives C
 * and B angles from the normal near the middle of the first face, and lays out passes whose radius
 * grows around the bounding-box centre. It then packs everything into a SurfaceOp and shifts it so
 * the sheet's first corner becomes the XY origin. Nothing is kept between solves; each call
 * rebuilds the operation from its inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Grasshopper.Kernel;
using cyrolor.DataModels;
using cyrolor.License;
using cyrolor.ToolDataModels;
using cyrolor.Types;
using cyrolor.Utilities;

namespace cyrolor.Components.Path
{
    /// <summary>
    /// Surface pocket machining (raster/pocket) — use for 3D-relief cavities where
    /// Contour/BossAndKeepOut don't apply. Generates concentric spiral passes
    /// centred on the surface's bounding box.
    /// </summary>
    public class FabSurfaceComponent : GH_Component
    {
        public FabSurfaceComponent()
            : base("Pocket", "Pocket", "Create pocket machining operations from surfaces",
                  "TalvidorRobot", "03 Path")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "S", "Machining surface/brep", GH_ParamAccess.item);
            pManager.AddParameter(new Params.Param_ToolDefinition(), "Tool", "T", "Endmill tool definition", GH_ParamAccess.item);
            pManager.AddNumberParameter("StepOver", "SO", "Step-over distance (mm). 0=tool default", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Strategy", "Str", "Pocket strategy: 0=Spiral, 1=Zigzag", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Thickness", "Thk", "Panel thickness (mm)", GH_ParamAccess.item, 24.0);
            pManager.AddRectangleParameter("Sheet", "Sh", "Sheet rectangle placed at the BOARD BOTTOM face. Provides board origin (Corner(0)) for XY translation.", GH_ParamAccess.item);
            // Only the sheet is optional; step-over, strategy and thickness fall back to their
            // registered defaults.
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_FabOperation(), "Op", "Op", "Surface operation", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The licence is checked before any input is read, so an unlicensed solve outputs
            // nothing.
            if (!LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
                return;
            }

            Brep? surfaceInput = null;
            ToolDefinition toolInput = null!;
            double stepOver = 0.0;
            int patternInput = 0;
            double thickness = 24.0;
            Rectangle3d sheet = Rectangle3d.Unset;

            // Surface and tool are required; if either is missing the solve stops before any
            // operation is built.
            if (!DA.GetData(0, ref surfaceInput)) return;
            if (!DA.GetData(1, ref toolInput)) return;
            DA.GetData(2, ref stepOver);
            DA.GetData(3, ref patternInput);
            DA.GetData(4, ref thickness);
            DA.GetData(5, ref sheet);

            // Without a valid sheet the origin is world zero, so the final translation moves
            // nothing.
            Point3d boardOrigin = sheet.IsValid ? sheet.Corner(0) : Point3d.Origin;

            // An explicit step-over of zero or less means use the tool default, a share of the
            // diameter as everywhere else; if that is also zero or less, half the diameter.
            if (stepOver <= 0) stepOver = toolInput.Physical.Diameter * (toolInput.Defaults.StepOver > 0
                ? toolInput.Defaults.StepOver
                : 0.5);
            // A step-over that is still zero or less would never grow the passes below.
            if (stepOver <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No step-over: give one, or a tool with a diameter");
                return;
            }

            // Surface center normal → CAngle/BAngle. Tilted surfaces (non-axis-aligned normal)
            // produce B ≠ 0.
            var face = surfaceInput.Faces[0];
            // Only the first face sets the angles. The bounding-box centre usually lies off the
            // face, so ClosestPoint projects it to a (u, v) on the face, and the normal there is
            // used.
            face.ClosestPoint(face.GetBoundingBox(true).Center, out double u0, out double v0);
            var normal = face.NormalAt(u0, v0);
            var (cAngle, bAngle) = CoordinateTransform.NormalToCB(normal);

            // Approximation: ZI = -yi * tan(B) keeps Y_total = const.
            double tanB = Math.Tan(bAngle * Math.PI / 180.0);
            // Example: B = 10°, tan B ≈ 0.176, yi = 20 gives about -3.53. A B of 0.01° or less
            // gives 0, so a flat surface gets no Z offset.
            double ziY(double yi) => bAngle > 0.01 ? -yi * tanB : 0.0;

            var bbox = surfaceInput.GetBoundingBox(true);
            double dx = bbox.Max.X - bbox.Min.X;
            double dy = bbox.Max.Y - bbox.Min.Y;
            // Only the XY extents set the pass count; the height of the brep is ignored.
            double maxDim = Math.Max(dx, dy);

            // Generate concentric spiral passes, growing by the step-over until
            // they cover the pocket size.
            var spirals = new List<SpiralPass>();
            // Example: maxDim 100 and step-over 10 give radii 5, 15, 25, 35, 45 and 55, then stop
            // at 65 > 60, so six passes. A brep with no XY extent gives no passes.
            double radius = stepOver / 2.0;
            var center = new Point3d(
                (bbox.Min.X + bbox.Max.X) / 2.0,
                (bbox.Min.Y + bbox.Max.Y) / 2.0,
                (bbox.Min.Z + bbox.Max.Z) / 2.0
            );

            // Stops once the radius passes 60% of the larger XY extent.
            while (radius <= maxDim * 0.6)
            {
                var pass = new SpiralPass(radius);
                
                // Every pass has five segments. Their first two values swing through plus and
                // minus the radius, with 0.001·radius keeping them just off zero. The third value
                // is always ziY of the second.
                double or = radius / 2.0;
                pass.Segments.Add(new SpiralSegment(0.0, or, ziY(or)));
                pass.Segments.Add(new SpiralSegment(radius, radius * 0.001, ziY(radius * 0.001)));
                pass.Segments.Add(new SpiralSegment(radius * 0.001, -radius, ziY(-radius)));
                pass.Segments.Add(new SpiralSegment(-radius, -radius * 0.001, ziY(-radius * 0.001)));
                pass.Segments.Add(new SpiralSegment(-radius * 0.001, or, ziY(or)));
                
                spirals.Add(pass);
                // The step-over is known to be positive here, so the radius keeps growing and the
                // loop ends.
                radius += stepOver;
            }

            // Create surface operation
            var pocketStrategy = patternInput == 1 ? PocketStrategy.Zigzag : PocketStrategy.Spiral;
            // Any strategy other than 1 becomes Spiral, and the passes are the same for both
            // strategies. The ID is always "surface_0", and the centre is still in world
            // coordinates when it is assigned.
            var surfaceOp = new SurfaceOp
            {
                OperationId = "surface_0",
                Tool = (ToolDefinition)toolInput.Clone(),
                SourceSurface = surfaceInput,
                PocketStrategy = pocketStrategy,
                Spirals = spirals,
                StepOver = stepOver,
                CAngle = cAngle,
                BAngle = bAngle,
                StartPosition = center
            };

            // The Z component is zero, so heights stay as they are.
            FabOperationTranslator.Translate(surfaceOp, new Vector3d(-boardOrigin.X, -boardOrigin.Y, 0));
            DA.SetData(0, new GH_FabOperation(surfaceOp));
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon 
        { 
            get 
            {
                var stream = GetType().Assembly.GetManifestResourceStream("cyrolor.Resources.icon-fabsurface.png");
                // A missing icon resource gives a null icon rather than an exception.
                return stream != null ? new Bitmap(stream) : null!;
            } 
        }
        public override Guid ComponentGuid => new Guid("85dba879-7dc2-4ce5-84aa-b4f7f9061250");
    }
}
