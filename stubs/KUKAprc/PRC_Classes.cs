// Stand-in for KUKA|prc's command classes (KUKAprcCore.PRC_Classes): they keep what they are given
// and show it in ToString. Turning them into a robot program is KUKA|prc's part, not rebuilt here.
using System.Globalization;
using KUKAprcCore.Geometry;

namespace KUKAprcCore.PRC_Classes
{
    public enum PRC_CommandType { LINmove, PTPmove }

    /// <summary>A Cartesian target in KRL terms: X, Y, Z and the A, B, C angles.</summary>
    public class PRC_CartesianVals
    {
        public PRC_CartesianVals(double x, double y, double z, double a, double b, double c, int configuration)
        {
            X = x; Y = y; Z = z; A = a; B = b; C = c; Configuration = configuration;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public int Configuration { get; }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "X {0:0.###}, Y {1:0.###}, Z {2:0.###}, A {3:0.###}, B {4:0.###}, C {5:0.###}", X, Y, Z, A, B, C);
    }

    /// <summary>Axis values A1..A6 and the external axes E1..E4.</summary>
    public class PRC_AxVals
    {
        public PRC_AxVals(double a1, double a2, double a3, double a4, double a5, double a6,
            double e1 = double.NaN, double e2 = double.NaN, double e3 = double.NaN, double e4 = double.NaN, double x = 0)
        {
            Axes = new[] { a1, a2, a3, a4, a5, a6 };
            External = new[] { e1, e2, e3, e4 };
        }

        public double[] Axes { get; }
        public double[] External { get; }
    }

    /// <summary>A LIN or PTP move to a frame.</summary>
    public class PRC_LINPTPmove
    {
        public PRC_LINPTPmove(bool PTPmove, Plane pos, string NameAppendix, double MotionSpeed, PRC_CartesianVals CartVals, PRC_AxVals AxVals)
            : this(PTPmove, pos, "", "", NameAppendix, MotionSpeed, CartVals, AxVals) { }

        public PRC_LINPTPmove(bool PTPmove, Plane pos, string BaseFrame, string ToolFrame, string NameAppendix, double MotionSpeed, PRC_CartesianVals CartVals, PRC_AxVals AxVals)
        {
            this.PTPmove = PTPmove;
            Pos = pos;
            this.BaseFrame = BaseFrame;
            this.ToolFrame = ToolFrame;
            this.NameAppendix = NameAppendix;
            this.MotionSpeed = MotionSpeed;
            this.CartVals = CartVals;
            this.AxVals = AxVals;
        }

        public bool PTPmove { get; }
        public Plane Pos { get; }
        public string BaseFrame { get; }
        public string ToolFrame { get; }
        public string NameAppendix { get; }
        public double MotionSpeed { get; }
        public PRC_CartesianVals CartVals { get; }
        public PRC_AxVals AxVals { get; }
    }

    /// <summary>One command of a KUKA|prc program.</summary>
    public class PRC_CommandData
    {
        public PRC_CommandData(PRC_CommandType type, PRC_LINPTPmove move, double value)
        {
            Type = type;
            Move = move;
            Value = value;
        }

        public PRC_CommandType Type { get; }
        public PRC_LINPTPmove Move { get; }
        public double Value { get; }

        public override string ToString() => $"{Type} {{{Move.CartVals}}} {Move.NameAppendix}";
    }
}
