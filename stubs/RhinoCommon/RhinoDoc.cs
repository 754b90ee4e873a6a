// Stand-in for RhinoCommon's Rhino.RhinoDoc and Rhino.RhinoApp. Grasshopper always runs inside a
// Rhino document, so ActiveDoc is one document with Rhino's millimetre template tolerances.
using System;

namespace Rhino
{
    /// <summary>The Rhino document Grasshopper runs in.</summary>
    public class RhinoDoc : IDisposable
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        /// <summary>A document with no window, holding the objects added to it.</summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc();

        public ObjectTable Objects { get; } = new ObjectTable();

        public void Dispose() { }

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public double ModelAngleToleranceDegrees
        {
            get => ModelAngleToleranceRadians * 180.0 / Math.PI;
            set => ModelAngleToleranceRadians = value * Math.PI / 180.0;
        }
    }

    /// <summary>Rhino's command line: here, the console.</summary>
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
    }

    /// <summary>The geometry a document holds.</summary>
    public class ObjectTable
    {
        private readonly System.Collections.Generic.List<Geometry.GeometryBase> m_objects = new System.Collections.Generic.List<Geometry.GeometryBase>();

        public Guid AddBrep(Geometry.Brep brep) { m_objects.Add(brep); return Guid.NewGuid(); }
        public Guid AddCurve(Geometry.Curve curve) { m_objects.Add(curve); return Guid.NewGuid(); }
    }
}
