// Stand-in for Rhino's geometry (RhinoCommon): the members the plug-in calls, computed for
// real on the curve kinds the stand-in host makes: lines and polylines, and circles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Join(",", new[] { X, Y, Z }.Select(Format));
        // Rounded to 4 places, and -0 written as 0, so a printed point reads as the user typed it.
        internal static string Format(double v) => (Math.Round(v, 4) + 0.0).ToString("0.####", CultureInfo.InvariantCulture);
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length => Math.Sqrt(Multiply(this, this));
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        /// <summary>The dot product.</summary>
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
        public static Vector3d operator *(Vector3d v, double s) => s * v;
        internal static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        internal Vector3d Unit => Length > 0 ? (1.0 / Length) * this : this;
    }

    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
        /// <summary>A plane through origin with the given normal; a Z normal gives the world X and Y axes.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal.Unit;
            // X is the world X axis, or the world Y axis when the normal is close to X, made square to Z.
            var seed = Math.Abs(ZAxis.X) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            XAxis = Vector3d.Cross(Vector3d.Cross(ZAxis, seed), ZAxis).Unit;
            YAxis = Vector3d.Cross(ZAxis, XAxis);
        }
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Point3d Center => Plane.Origin;
    }

    public struct Interval
    {
        public double Min, Max;
        public Interval(double min, double max) { Min = min; Max = max; }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public void Inflate(double amount)
        {
            var d = new Vector3d(amount, amount, amount);
            Min = Min - d;
            Max = Max + d;
        }
        public override string ToString() => $"{Min} to {Max}";
    }

    public abstract class GeometryBase { }

    /// <summary>A document point.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public struct ControlPoint
    {
        public Point3d Location;
    }

    /// <summary>The NURBS form of a curve: its control points, and its knots as curve parameters.</summary>
    public class NurbsCurve
    {
        public IReadOnlyList<ControlPoint> Points { get; internal set; }
        public IReadOnlyList<double> Knots { get; internal set; }
    }

    public abstract class Curve : GeometryBase
    {
        public abstract Interval Domain { get; }
        public abstract bool IsClosed { get; }
        public abstract Point3d PointAt(double t);
        /// <summary>The unit tangent.</summary>
        public abstract Vector3d TangentAt(double t);
        /// <summary>The parameter of the nearest point on the whole curve.</summary>
        public abstract bool ClosestPoint(Point3d testPoint, out double t);
        public abstract bool IsPlanar(double tolerance);
        /// <summary>True only for a whole circle.</summary>
        public virtual bool TryGetCircle(out Circle circle) { circle = default; return false; }
        public abstract NurbsCurve ToNurbsCurve();
        internal double DistanceTo(Point3d p) { ClosestPoint(p, out double t); return PointAt(t).DistanceTo(p); }
    }

    /// <summary>A line (two vertices) or a polyline, closed when its last vertex is its first;
    /// vertex i lies at parameter i.</summary>
    public class PolylineCurve : Curve
    {
        readonly Point3d[] _v;
        public PolylineCurve(IEnumerable<Point3d> vertices) { _v = vertices.ToArray(); }
        public override Interval Domain => new Interval(0, _v.Length - 1);
        public override bool IsClosed => _v.Length > 2 && _v[0].DistanceTo(_v[^1]) == 0;
        int Segment(double t) => Math.Clamp((int)Math.Floor(t), 0, _v.Length - 2);
        public override Point3d PointAt(double t)
        {
            t = Math.Clamp(t, 0, _v.Length - 1);
            int i = Segment(t);
            return _v[i] + (t - i) * (_v[i + 1] - _v[i]);
        }
        public override Vector3d TangentAt(double t) { int i = Segment(t); return (_v[i + 1] - _v[i]).Unit; }
        public override bool ClosestPoint(Point3d p, out double t)
        {
            t = 0;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < _v.Length; i++)
            {
                var d = _v[i + 1] - _v[i];
                double len2 = Vector3d.Multiply(d, d);
                double s = len2 > 0 ? Math.Clamp(Vector3d.Multiply(p - _v[i], d) / len2, 0, 1) : 0;
                double dist = (_v[i] + s * d).DistanceTo(p);
                if (dist < best) { best = dist; t = i + s; }
            }
            return true;
        }
        public override bool IsPlanar(double tolerance)
        {
            // The normal comes from the widest triangle on the first vertex; collinear vertices are planar.
            var n = _v.Skip(1).SelectMany(a => _v.Select(b => Vector3d.Cross(a - _v[0], b - _v[0]))).OrderBy(c => c.Length).LastOrDefault();
            if (n.IsZero) return true;
            return _v.All(p => Math.Abs(Vector3d.Multiply(p - _v[0], n.Unit)) <= tolerance);
        }
        public override NurbsCurve ToNurbsCurve() => new NurbsCurve
        {
            Points = _v.Select(p => new ControlPoint { Location = p }).ToArray(),
            Knots = Enumerable.Range(0, _v.Length).Select(i => (double)i).ToArray(),
        };
    }

    /// <summary>A whole circle, from its plane's X axis round, over the domain 0 to 2π.</summary>
    public class ArcCurve : Curve
    {
        readonly Circle _c;
        public ArcCurve(Circle circle) { _c = circle; }
        public override Interval Domain => new Interval(0, 2 * Math.PI);
        public override bool IsClosed => true;
        public override Point3d PointAt(double t) => _c.Center + _c.Radius * Math.Cos(t) * _c.Plane.XAxis + _c.Radius * Math.Sin(t) * _c.Plane.YAxis;
        public override Vector3d TangentAt(double t) => (1.0 / _c.Radius) * (PointAt(t + Math.PI / 2) - _c.Center);
        public override bool ClosestPoint(Point3d p, out double t)
        {
            var v = p - _c.Center;
            t = Math.Atan2(Vector3d.Multiply(v, _c.Plane.YAxis), Vector3d.Multiply(v, _c.Plane.XAxis));
            if (t < 0) t += 2 * Math.PI;
            return true;
        }
        public override bool IsPlanar(double tolerance) => true;
        public override bool TryGetCircle(out Circle circle) { circle = _c; return true; }
        public override NurbsCurve ToNurbsCurve()
        {
            // Degree 2 in four quarters: a quadrant, then the square's corner, nine points with
            // the start again; each quadrant's parameter is a double knot.
            var points = new ControlPoint[9];
            for (int i = 0; i < 9; i++)
                points[i].Location = _c.Center + (i % 2 == 0 ? 1 : Math.Sqrt(2)) * (PointAt(i * Math.PI / 4) - _c.Center);
            return new NurbsCurve { Points = points, Knots = Enumerable.Range(0, 10).Select(i => i / 2 * Math.PI / 2).ToArray() };
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
    }

    public static class Intersection
    {
        const int SamplesPerSpan = 64;

        /// <summary>
        /// Where curve a comes within tolerance of curve b: crossings, touching ends and T-joints.
        /// The distance from a to b is sampled along a, each dip is narrowed down, and a run of
        /// samples all within tolerance (an overlap) gives one event.
        /// </summary>
        public static List<IntersectionEvent> CurveCurve(Curve a, Curve b, double tolerance, double overlapTolerance)
        {
            var spans = a.ToNurbsCurve().Knots.Distinct().ToArray();
            var ts = new List<double> { spans[0] };
            for (int k = 1; k < spans.Length; k++)
                for (int s = 1; s <= SamplesPerSpan; s++)
                    ts.Add(spans[k - 1] + (spans[k] - spans[k - 1]) * s / SamplesPerSpan);
            var d = ts.Select(t => b.DistanceTo(a.PointAt(t))).ToArray();

            var events = new List<IntersectionEvent>();
            bool inRun = false;
            for (int i = 0; i < ts.Count; i++)
            {
                if (d[i] > tolerance) inRun = false;
                bool dip = (i == 0 || d[i] <= d[i - 1]) && (i == ts.Count - 1 || d[i] <= d[i + 1]);
                if (!dip || inRun) continue;
                inRun = d[i] <= tolerance;
                double lo = ts[Math.Max(i - 1, 0)], hi = ts[Math.Min(i + 1, ts.Count - 1)];
                for (int n = 0; n < 100; n++)
                {
                    double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (b.DistanceTo(a.PointAt(m1)) < b.DistanceTo(a.PointAt(m2))) hi = m2; else lo = m1;
                }
                var best = new[] { ts[i], (lo + hi) / 2 }.Select(a.PointAt).OrderBy(b.DistanceTo).First();
                if (b.DistanceTo(best) <= tolerance && events.All(e => e.PointA.DistanceTo(best) > tolerance))
                    events.Add(new IntersectionEvent { PointA = best });
            }
            return events;
        }
    }
}
