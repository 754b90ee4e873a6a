// Part of the RhinoCommon stand-in: not a RhinoCommon type. Exact planar geometry on curve pieces
// (lines and circular arcs) in the coordinates of a plane: where pieces cross, whether a point lies
// inside a closed loop, and the signed area a loop encloses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal static class Planar
    {
        /// <summary>A piece seen in plane coordinates: a segment, or a circle with a start angle and a signed sweep.</summary>
        private struct Flat
        {
            public bool IsArc;
            public double Ax, Ay, Bx, By;          // segment ends
            public double Cx, Cy, R, A0, Sweep;    // arc: centre, radius, start angle, signed sweep
        }

        private static Flat ToFlat(CurvePiece p, Plane plane)
        {
            plane.ClosestParameter(p.Start, out double ax, out double ay);
            plane.ClosestParameter(p.End, out double bx, out double by);
            var f = new Flat { Ax = ax, Ay = ay, Bx = bx, By = by, IsArc = p.IsArc };
            if (!p.IsArc) return f;
            plane.ClosestParameter(p.Arc.Center, out f.Cx, out f.Cy);
            f.R = p.Arc.Radius;
            f.A0 = Math.Atan2(ay - f.Cy, ax - f.Cx);
            f.Sweep = p.Arc.Angle * (p.Arc.Normal * plane.ZAxis >= 0 ? 1 : -1);
            return f;
        }

        /// <summary>0..1 along the piece for a point of the plane known to lie on it.</summary>
        private static double Local(Flat f, double x, double y)
        {
            if (!f.IsArc)
            {
                double dx = f.Bx - f.Ax, dy = f.By - f.Ay, dd = dx * dx + dy * dy;
                return dd > 0 ? ((x - f.Ax) * dx + (y - f.Ay) * dy) / dd : 0;
            }
            double a = Math.Atan2(y - f.Cy, x - f.Cx) - f.A0;
            a = f.Sweep >= 0 ? Mod(a) : -Mod(-a);
            // A point just before the start counts as the start, not as a full turn later.
            if (Math.Abs(a) > Math.Abs(f.Sweep) && 2 * Math.PI - Math.Abs(a) < 1e-9) a = 0;
            return a / f.Sweep;
        }

        private static double Mod(double a) => a - 2 * Math.PI * Math.Floor(a / (2 * Math.PI));

        /// <summary>Points where the lines or circles carrying the two pieces meet, in plane coordinates.</summary>
        private static List<(double X, double Y)> Meet(Flat a, Flat b, double tol)
        {
            var pts = new List<(double, double)>();
            if (!a.IsArc && !b.IsArc)
            {
                double rx = a.Bx - a.Ax, ry = a.By - a.Ay, sx = b.Bx - b.Ax, sy = b.By - b.Ay;
                double den = rx * sy - ry * sx;
                if (Math.Abs(den) < 1e-12 * Math.Sqrt((rx * rx + ry * ry) * (sx * sx + sy * sy))) return pts;
                double t = ((b.Ax - a.Ax) * sy - (b.Ay - a.Ay) * sx) / den;
                pts.Add((a.Ax + t * rx, a.Ay + t * ry));
            }
            else if (a.IsArc && b.IsArc)
            {
                double dx = b.Cx - a.Cx, dy = b.Cy - a.Cy, d = Math.Sqrt(dx * dx + dy * dy);
                if (d < 1e-12 || d > a.R + b.R + tol || d < Math.Abs(a.R - b.R) - tol) return pts;
                double l = (a.R * a.R - b.R * b.R + d * d) / (2 * d);
                double h = Math.Sqrt(Math.Max(0, a.R * a.R - l * l));
                double mx = a.Cx + l * dx / d, my = a.Cy + l * dy / d;
                pts.Add((mx - h * dy / d, my + h * dx / d));
                if (h > 1e-12) pts.Add((mx + h * dy / d, my - h * dx / d));
            }
            else
            {
                var s = a.IsArc ? b : a;
                var c = a.IsArc ? a : b;
                double dx = s.Bx - s.Ax, dy = s.By - s.Ay, fx = s.Ax - c.Cx, fy = s.Ay - c.Cy;
                double qa = dx * dx + dy * dy, qb = 2 * (fx * dx + fy * dy), qc = fx * fx + fy * fy - c.R * c.R;
                double disc = qb * qb - 4 * qa * qc;
                // A line within tolerance of the circle touches it.
                double dist = Math.Abs(fx * dy - fy * dx) / Math.Sqrt(qa);
                if (disc < 0 && dist > c.R + tol) return pts;
                disc = Math.Max(0, disc);
                foreach (var t in new[] { (-qb - Math.Sqrt(disc)) / (2 * qa), (-qb + Math.Sqrt(disc)) / (2 * qa) }.Distinct())
                    pts.Add((s.Ax + t * dx, s.Ay + t * dy));
            }
            return pts;
        }

        /// <summary>
        /// Where piece a crosses piece b (both in the plane), as pairs of curve parameters. Collinear
        /// or concentric overlaps are left out; their ends are met at the neighbouring pieces.
        /// </summary>
        public static List<(double A, double B)> Cross(CurvePiece a, CurvePiece b, Plane plane, double tol)
        {
            var fa = ToFlat(a, plane);
            var fb = ToFlat(b, plane);
            var result = new List<(double, double)>();
            foreach (var (x, y) in Meet(fa, fb, tol))
            {
                double sa = Local(fa, x, y), sb = Local(fb, x, y);
                double ea = tol / Math.Max(a.Length, 1e-12), eb = tol / Math.Max(b.Length, 1e-12);
                if (sa < -ea || sa > 1 + ea || sb < -eb || sb > 1 + eb) continue;
                result.Add((a.Domain.ParameterAt(Math.Max(0, Math.Min(1, sa))), b.Domain.ParameterAt(Math.Max(0, Math.Min(1, sb)))));
            }
            return result;
        }

        /// <summary>How many times the loop winds counter-clockwise about the point (exact for arcs).</summary>
        public static double Winding(Point3d point, IEnumerable<CurvePiece> loop, Plane plane)
        {
            plane.ClosestParameter(point, out double px, out double py);
            double total = 0;
            foreach (var piece in loop)
            {
                var f = ToFlat(piece, plane);
                foreach (var h in f.IsArc ? Halves(f) : new List<Flat> { f })
                {
                    double ux = h.Ax - px, uy = h.Ay - py, vx = h.Bx - px, vy = h.By - py;
                    total += Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
                    if (!h.IsArc) continue;
                    // Between an arc and its chord the arc adds a whole turn: a counter-clockwise
                    // arc bulges to the right of its chord, a clockwise one to the left.
                    double side = (h.Bx - h.Ax) * (py - h.Ay) - (h.By - h.Ay) * (px - h.Ax);
                    bool inCircle = (px - h.Cx) * (px - h.Cx) + (py - h.Cy) * (py - h.Cy) < h.R * h.R;
                    if (inCircle && side * h.Sweep < 0) total += 2 * Math.PI * Math.Sign(h.Sweep);
                }
            }
            return total / (2 * Math.PI);
        }

        /// <summary>An arc of more than half a turn as two halves, so that each lies on one side of its chord.</summary>
        private static List<Flat> Halves(Flat f)
        {
            if (Math.Abs(f.Sweep) <= Math.PI) return new List<Flat> { f };
            double mid = f.A0 + f.Sweep / 2, end = f.A0 + f.Sweep;
            double mx = f.Cx + f.R * Math.Cos(mid), my = f.Cy + f.R * Math.Sin(mid);
            return new List<Flat>
            {
                new Flat { IsArc = true, Ax = f.Ax, Ay = f.Ay, Bx = mx, By = my, Cx = f.Cx, Cy = f.Cy, R = f.R, A0 = f.A0, Sweep = f.Sweep / 2 },
                new Flat { IsArc = true, Ax = mx, Ay = my, Bx = f.Cx + f.R * Math.Cos(end), By = f.Cy + f.R * Math.Sin(end), Cx = f.Cx, Cy = f.Cy, R = f.R, A0 = mid, Sweep = f.Sweep / 2 },
            };
        }

        /// <summary>
        /// Signed area and its first moments (the integrals of x and y) in plane coordinates: the
        /// polygon of chords plus each arc's circular segment.
        /// </summary>
        public static (double Area, double Sx, double Sy) Moments(IEnumerable<CurvePiece> loop, Plane plane)
        {
            double area = 0, sx = 0, sy = 0;
            foreach (var piece in loop)
            {
                var f = ToFlat(piece, plane);
                double cross = f.Ax * f.By - f.Bx * f.Ay;
                area += cross / 2;
                sx += (f.Ax + f.Bx) * cross / 6;
                sy += (f.Ay + f.By) * cross / 6;
                if (!f.IsArc) continue;
                double t = Math.Abs(f.Sweep), segment = Math.Sign(f.Sweep) * 0.5 * f.R * f.R * (t - Math.Sin(t));
                double d = 4 * f.R * Math.Pow(Math.Sin(t / 2), 3) / (3 * (t - Math.Sin(t)));
                double mid = f.A0 + f.Sweep / 2;
                area += segment;
                sx += segment * (f.Cx + d * Math.Cos(mid));
                sy += segment * (f.Cy + d * Math.Sin(mid));
            }
            return (area, sx, sy);
        }

        /// <summary>The area a closed loop encloses, positive when it runs counter-clockwise in the plane.</summary>
        public static double SignedArea(IEnumerable<CurvePiece> loop, Plane plane) => Moments(loop, plane).Area;
    }
}
