// Stand-in for RhinoCommon's Rhino.RhinoDoc and Rhino.RhinoApp. Grasshopper always runs inside a
// Rhino document, so ActiveDoc is one document with Rhino's millimetre template tolerances.
using System;

namespace Rhino
{
    /// <summary>The Rhino document Grasshopper runs in.</summary>
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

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
}
