/*
 * Pairs one tool path's geometry, either a Rhino curve or a plane, with its path type and tool ID,
 * and lets each pairing be cloned. The curve model duplicates its curve when cloned. The plane
 * model copies its plane by value.
 */
using Rhino.Geometry;
using System;

namespace cyrolor.ToolPathGenerator
{
    public class ToolPathCurveModel : ICloneable
    {
        public Curve ToolPathCurve { get; set; }
        public string ToolID { get; set; }
        public ToolPathType ToolPathType { get; set; } = ToolPathType.None;
        
        public ToolPathCurveModel(Curve pathCurve, ToolPathType toolPathType,string toolID)
        {
            ToolPathCurve = pathCurve;
            ToolPathType = toolPathType;
            ToolID = toolID;
        }
        /// <summary>
        /// A null curve stays null in the copy. The ID string is shared with the original.
        /// </summary>
        public object Clone() 
        {
            return new ToolPathCurveModel(ToolPathCurve?.DuplicateCurve(), ToolPathType,ToolID);// Curve类需要特殊处理以创建深拷贝
        }
    }
    public class ToolPathPlaneModel : ICloneable
    {
        public Plane ToolPathPlane { get; set; }
        public string ToolID { get; set; }
        public ToolPathType ToolPathType { get; set; } = ToolPathType.None;

        public ToolPathPlaneModel(Plane pathPlane, ToolPathType toolPathType, string toolID)
        {
            ToolPathPlane = pathPlane;
            ToolPathType = toolPathType;
            ToolID=toolID;
        }
        public object Clone()
        {
            // Plane is a struct, so passing it here already copies it.
            return new ToolPathPlaneModel(ToolPathPlane, ToolPathType,ToolID);
        }

        public override string ToString()
        {
            // Origin (1, 2.5, 0) with type None and ID T1 prints "(1.00, 2.50, 0.00), None, T1".
            return string.Format("({0:F2}, {1:F2}, {2:F2}), {3}, {4}",
                ToolPathPlane.Origin.X, ToolPathPlane.Origin.Y, ToolPathPlane.Origin.Z, ToolPathType,ToolID);
        }
    }

}
