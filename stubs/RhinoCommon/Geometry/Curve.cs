// Stand-in for RhinoCommon's Rhino.Geometry.Curve: the base of the line, arc and polyline curves.
using System;

namespace Rhino.Geometry
{
    /// <summary>A parametric curve.</summary>
    [Serializable]
    public abstract class Curve : GeometryBase
    {
        public override GeometryBase Duplicate() => DuplicateCurve();
        public abstract Curve DuplicateCurve();
    }
}
