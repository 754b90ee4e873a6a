/*
 * Grasshopper component that computes forward kinematics on every solve from six joint angles and
 * six arm dimensions. When a target plane is connected, it also runs inverse kinematics. The IK
 * best-fit pick comes from InverseKinematicsNearest. The full candidate list is then re-scored
 * against a reference: the preferred angles, or DefaultPosture when fewer than six are supplied.
 * Inputs and outputs are read and written by numeric index, so SolveInstance depends on the exact
 * registration order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Utilities;

namespace cyrolor.Components.Utility
{
    /// <summary>
    /// Grasshopper component for KUKA KR210 robot kinematics.
    /// Forward Kinematics (FK): Joint angles A1..A6 → TCP Plane
    /// Inverse Kinematics (IK): TCP Plane → Joint angles A1..A6
    /// </summary>
    public class KR210KinematicsComponent : GH_Component
    {
        /// <summary>
        /// The last two strings are the category and subcategory that place the component on the
        /// Grasshopper toolbar.
        /// </summary>
        public KR210KinematicsComponent()
            : base("KR210 Kinematics",
                   "KR210IK",
                   "Forward / Inverse Kinematics for KUKA KR210 robot. " +
                   "FK: A1..A6 (deg) → TCP Plane. IK: TCP Plane → A1..A6 (deg).",
                   "TalvidorRobot", "05 Utility")
        {
        }

        /// <summary>
        /// Registration order fixes the indices SolveInstance reads: 0–5 joint angles, 6 target
        /// plane, 7 preferred list, 8–13 dimensions. Inserting or reordering parameters silently
        /// shifts every GetData call.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // FK inputs: joint angles (optional — connect when using FK mode)
            pManager.AddNumberParameter("A1", "A1", "Joint 1 angle (degrees) — for FK", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("A2", "A2", "Joint 2 angle (degrees) — for FK", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("A3", "A3", "Joint 3 angle (degrees) — for FK", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("A4", "A4", "Joint 4 angle (degrees) — for FK", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("A5", "A5", "Joint 5 angle (degrees) — for FK", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("A6", "A6", "Joint 6 angle (degrees) — for FK", GH_ParamAccess.item, 0.0);

            // IK input: target TCP plane (optional — connect when using IK mode)
            pManager.AddPlaneParameter("TCPPlane", "TCP", "Target TCP plane (TALVIDOR frame) — for IK", GH_ParamAccess.item);

            // Optional: previous-frame / reference joint angles for solution tracking
            pManager.AddNumberParameter(
                "PreferredAngles",
                "Pref",
                "Optional: 6 joint angles [A1..A6] in degrees used to pick the closest IK solution\n" +
                "from up to 8 candidates. Connect the previous frame's IK output here for smooth,\n" +
                "continuous motion. If not connected, the solver falls back to the default upright\n" +
                "posture (A2=-90, A3=+90) as the reference.",
                GH_ParamAccess.list);

            // Optional KR210 Cartesian dimensions.
            // Defaults are the nominal KR210 spec, used when the inputs are left disconnected.
            pManager.AddNumberParameter(
                "A01Length", "d1",
                "Base height HD7 (default 645 mm)",
                GH_ParamAccess.item, KR210Kinematics.DefaultA01Length);
            pManager.AddNumberParameter(
                "A01Offset", "a1",
                "Shoulder offset HD11 (default 330 mm)",
                GH_ParamAccess.item, KR210Kinematics.DefaultA01Offset);
            pManager.AddNumberParameter(
                "A02Length", "a2",
                "Upper arm HD8 (default 1150 mm)",
                GH_ParamAccess.item, KR210Kinematics.DefaultA02Length);
            pManager.AddNumberParameter(
                "A03Length", "a3",
                "Forearm HD9 (default 1120 mm)",
                GH_ParamAccess.item, KR210Kinematics.DefaultA03Length);
            pManager.AddNumberParameter(
                "A03Offset", "d3",
                "Forearm offset |HD12| (default 115 mm)",
                GH_ParamAccess.item, KR210Kinematics.DefaultA03Offset);
            pManager.AddNumberParameter(
                "A04Length", "d6",
                "Tool length HD10 (default 215 mm)",
                GH_ParamAccess.item, KR210Kinematics.DefaultA04Length);

            // Allow inputs to be optional — user may connect only what they need
            pManager[6].Optional = true;  // TCPPlane
            // The preferred list may also be connected with fewer than six values, in which case
            // SolveInstance treats it as absent.
            pManager[7].Optional = true;  // PreferredAngles
            // indices 8-13 already provide defaults via AddNumberParameter(... default)
        }

        /// <summary>
        /// Output indices are 0 FK plane, 1–6 IK angles, 7 solution text list and 8 reference
        /// summary; SolveInstance writes them by these numbers.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("FKPlane", "FKPlane", "TCP plane from Forward Kinematics (TALVIDOR frame)", GH_ParamAccess.item);
            pManager.AddNumberParameter("IK_A1", "IK_A1", "IK result: Joint 1 angle (degrees)", GH_ParamAccess.item);
            pManager.AddNumberParameter("IK_A2", "IK_A2", "IK result: Joint 2 angle (degrees)", GH_ParamAccess.item);
            pManager.AddNumberParameter("IK_A3", "IK_A3", "IK result: Joint 3 angle (degrees)", GH_ParamAccess.item);
            pManager.AddNumberParameter("IK_A4", "IK_A4", "IK result: Joint 4 angle (degrees)", GH_ParamAccess.item);
            pManager.AddNumberParameter("IK_A5", "IK_A5", "IK result: Joint 5 angle (degrees)", GH_ParamAccess.item);
            pManager.AddNumberParameter("IK_A6", "IK_A6", "IK result: Joint 6 angle (degrees)", GH_ParamAccess.item);
            pManager.AddTextParameter("IKSolutions", "IKAll", "All valid IK solutions as text, one per line: A1,A2,A3,A4,A5,A6", GH_ParamAccess.list);
            pManager.AddTextParameter("IKReference", "IKRef", "The reference angles actually used to select the best IK solution (Pref input, or DefaultPosture if not supplied)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Runs before any input is read, so an unlicensed solve leaves every output empty.
            if (!License.LicenseManager.IsLicensed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, License.LicenseManager.InvalidReason);
                return;
            }

            // ── Inputs ────────────────────────────────────────────────────────
            double a1 = 0, a2 = 0, a3 = 0, a4 = 0, a5 = 0, a6 = 0;
            // GetData leaves the local unchanged when nothing usable arrives, so each angle keeps
            // 0 unless a value is read.
            DA.GetData(0, ref a1);
            DA.GetData(1, ref a2);
            DA.GetData(2, ref a3);
            DA.GetData(3, ref a4);
            DA.GetData(4, ref a5);
            DA.GetData(5, ref a6);

            // Cartesian dimensions: default to KR210 nominal; override from
            // optional inputs so the same component can drive other robots.
            double A01Length = KR210Kinematics.DefaultA01Length, A01Offset = KR210Kinematics.DefaultA01Offset;
            double A02Length = KR210Kinematics.DefaultA02Length, A03Length = KR210Kinematics.DefaultA03Length;
            double A03Offset = KR210Kinematics.DefaultA03Offset, A04Length = KR210Kinematics.DefaultA04Length;
            // Locals are preset to the nominal dimensions, so a failed read still leaves a usable
            // length.
            DA.GetData(8,  ref A01Length);
            DA.GetData(9,  ref A01Offset);
            DA.GetData(10, ref A02Length);
            DA.GetData(11, ref A03Length);
            DA.GetData(12, ref A03Offset);
            DA.GetData(13, ref A04Length);

            // FK
            Plane fkPlane = KR210Kinematics.ForwardKinematics(a1, a2, a3, a4, a5, a6,
                                                              A01Length, A01Offset, A02Length, A03Length, A03Offset, A04Length);
            // FK is always output, even when the component is used only for IK, because the angle
            // inputs default to zero.
            DA.SetData(0, fkPlane);

            // If TCPPlane not supplied, stop here (FK-only mode)
            Plane tcpPlane = Plane.Unset;
            // Returning here leaves outputs 1–8 unset; only the FK plane is produced.
            if (!DA.GetData(6, ref tcpPlane) || tcpPlane == Plane.Unset) return;

            // Reference posture for IK solution selection
            List<double> prefList = new List<double>();
            DA.GetDataList(7, prefList);
            // Fewer than six values yield null, while more than six are passed whole. The distance
            // loops below only read the first six entries of the reference.
            double[] preferredAngles = prefList.Count >= 6 ? prefList.ToArray() : null;
            double[] reference = preferredAngles ?? KR210Kinematics.DefaultPosture;
            string refSource = preferredAngles != null ? "Pref input" : "DefaultPosture (A2=-90, A3=+90)";

            // IK
            double[] ikResult = KR210Kinematics.InverseKinematicsNearest(
                tcpPlane, preferredAngles,
                A01Length, A01Offset, A02Length, A03Length, A03Offset, A04Length);

            // Stops before the solution list and summary, so outputs 7 and 8 stay empty along with
            // the angles.
            if (ikResult == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "IK: No valid solution found within joint limits.");
                return;
            }

            // IK output indices 1–6 hold ikResult elements 0–5, i.e. A1..A6 in degrees.
            DA.SetData(1, ikResult[0]);
            DA.SetData(2, ikResult[1]);
            DA.SetData(3, ikResult[2]);
            DA.SetData(4, ikResult[3]);
            DA.SetData(5, ikResult[4]);
            DA.SetData(6, ikResult[5]);

            // Output all valid IK solutions as text.
            // First pass: compute distance for each solution, track the best (minimum).
            List<double[]> allSolutions = KR210Kinematics.InverseKinematics(tcpPlane,
                A01Length, A01Offset, A02Length, A03Length, A03Offset, A04Length);
            List<string> solutionTexts = new List<string>();
            // Stays -1 when InverseKinematics returns no candidates, so no label gets the star.
            int bestIdx = -1;
            double bestDist = double.MaxValue;
            List<double[]> adjustedSolutions = new List<double[]>();
            for (int i = 0; i < allSolutions.Count; i++)
            {
                double[] sol = allSolutions[i];
                // Each candidate is passed through AdjustToReference with the same reference
                // before scoring, so the printed angles and distances are those of the adjusted
                // values.
                double[] adj = KR210Kinematics.AdjustToReference(sol, reference);
                adjustedSolutions.Add(adj);
                // Squared Euclidean distance over the six joints in degrees. For example, offsets
                // of 3° and 4° in two joints give 9 + 16 = 25, printed later as sqrt(25) = 5.0°.
                double dist = 0.0;
                for (int j = 0; j < 6; j++)
                {
                    double e = adj[j] - reference[j];
                    dist += e * e;
                }
                // Strict less-than keeps the earlier index when two candidates tie.
                if (dist < bestDist) { bestDist = dist; bestIdx = i; }
            }
            // Second pass: build labels and append "*" to the best solution.
            for (int i = 0; i < adjustedSolutions.Count; i++)
            {
                double[] adj = adjustedSolutions[i];
                // The distance is recomputed rather than stored from the first pass; both loops
                // must use the same formula or the star and the printed value disagree.
                double dist = 0.0;
                for (int j = 0; j < 6; j++)
                {
                    double e = adj[j] - reference[j];
                    dist += e * e;
                }
                // A space instead of the star keeps every label the same width.
                string marker = (i == bestIdx) ? "*" : " ";
                // Interpolation formats with the current culture, so the decimal separator follows
                // the machine's locale. Solution numbering starts at 1.
                solutionTexts.Add($"Sol{i + 1}{marker}: A1={adj[0]:F2} A2={adj[1]:F2} A3={adj[2]:F2} A4={adj[3]:F2} A5={adj[4]:F2} A6={adj[5]:F2}  (dist={Math.Sqrt(dist):F1}°)");
            }
            // When InverseKinematics returns no candidates this outputs an empty list, even though
            // ikResult was non-null.
            DA.SetDataList(7, solutionTexts);

            // One-line summary of the reference used, so the user can audit which
            // posture the nearest-selector picked from.
            string refSummary = $"Reference: {refSource}  [{reference[0]:F1}, {reference[1]:F1}, {reference[2]:F1}, {reference[3]:F1}, {reference[4]:F1}, {reference[5]:F1}]  |  {allSolutions.Count} valid solutions";
            // The count reported is of all candidates returned by InverseKinematics, not only the
            // starred one.
            DA.SetData(8, refSummary);
        }

        // ── Angle utility ───────────────────────────────────────────────────

        private static double AngleDiff(double a, double b)
        {
            // C# remainder keeps the sign of the dividend, so d lies in (-360, 360) and the two
            // checks fold it into [-180, 180]. For example, a=350, b=10 gives 340 and then -20;
            // a=10, b=350 gives -340 and then 20. Exactly ±180 is left unchanged.
            double d = (a - b) % 360.0;
            if (d > 180.0) d -= 360.0;
            if (d < -180.0) d += 360.0;
            return d;
        }

        /// <summary>
        /// Primary exposure puts the component in the first section of its subcategory panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
        {
            get
            {
                // Looks up the embedded resource by its manifest name; a missing resource gives a
                // null icon instead of an exception. A new Bitmap is created on each access.
                var stream = GetType().Assembly.GetManifestResourceStream(
                    "cyrolor.Resources.icon-nc.png");
                return stream != null ? new Bitmap(stream) : null;
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper uses this fixed GUID to match the component in saved definitions, so
            // changing it orphans existing instances.
            get { return new Guid("C4A1F3E2-7B9D-4E5A-A8C0-3F2D1E6B0C9A"); }
        }
    }
}
