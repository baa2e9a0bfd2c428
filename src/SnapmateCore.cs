using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Snapmate
{
    public static class SnapMateCore
    {
        /// <summary>
        /// Determine snap features for a world point against planar curves and points in the document.
        /// Returns a list of snap names like "End", "OnCurve", "Intersection", "Mid", "Center", "Point", etc.
        /// </summary>
        public static List<string> DetermineSnaps(RhinoDoc doc, Point3d pt, Guid? excludeId = null)
        {
            var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            double tol = doc.ModelAbsoluteTolerance;

            // Gather planar curves and point objects from the document.
            var curves = new List<Curve>();
            var docPoints = new List<Point3d>();
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.Curve | ObjectType.Point))
            {
                // excludeId lets a caller leave out the object the point came from, so it does not
                // snap to itself.
                if (excludeId != null && obj.Id == excludeId.Value) continue;
                if (obj.Geometry is Curve c)
                {
                    // Non-planar curves are ignored for every test here, including intersections.
                    if (c.IsPlanar(tol))
                        curves.Add(c);
                }
                else if (obj.Geometry is Point p)
                {
                    docPoints.Add(p.Location);
                }
            }

            // Check for document point proximity (explicit Point object)
            foreach (var d in docPoints)
            {
                if (d.DistanceTo(pt) <= tol)
                {
                    results.Add("Point");
                }
            }

            // For curve-based checks, examine local closest points.
            var processedCurves = new List<Curve>(); // keep track of curves processed for intersections
            // Each curve is intersected only with curves already processed, so each pair is tested
            // once. That is n(n-1)/2 intersection calls per query.
            for (int i = 0; i < curves.Count; i++)
            {
                var ci = curves[i];

                // Center: a circle's centre lies off the curve, so it is tested before the on-curve check.
                bool isCircle = ci.TryGetCircle(out var circle);
                if (isCircle && circle.Center.DistanceTo(pt) <= tol)
                    results.Add("Center");

                // Closest point on curve
                if (ci.ClosestPoint(pt, out double t))
                {
                    var cp = ci.PointAt(t);
                    if (cp.DistanceTo(pt) <= tol)
                    {
                        results.Add("OnCurve");

                        // End, Mid, Quad checks
                        if (!ci.IsClosed)
                        {
                            // endpoints
                            var start = ci.PointAt(ci.Domain.Min);
                            var end = ci.PointAt(ci.Domain.Max);
                            // The ends are compared with the projected point cp. Because pt is
                            // already within tol of cp, pt can be up to 2·tol from the end.
                            if (cp.DistanceTo(start) <= tol || cp.DistanceTo(end) <= tol)
                                results.Add("End");
                        }

                        // Mid: check if point is near domain midpoint
                        var mid = ci.PointAt((ci.Domain.Min + ci.Domain.Max) / 2.0);
                        if (mid.DistanceTo(cp) <= tol)
                            results.Add("Mid");

                        // Quad: if curve is a circle, check quadrant points
                        if (isCircle)
                        {
                            // The centre and quadrant tests use pt itself, unlike End and Mid,
                            // which use cp.
                            // quadrant points
                            var q1 = circle.Center + circle.Radius * circle.Plane.XAxis;
                            var q2 = circle.Center - circle.Radius * circle.Plane.XAxis;
                            var q3 = circle.Center + circle.Radius * circle.Plane.YAxis;
                            var q4 = circle.Center - circle.Radius * circle.Plane.YAxis;
                            foreach (var q in new[] { q1, q2, q3, q4 })
                            {
                                if (q.DistanceTo(pt) <= tol)
                                    results.Add("Quad");
                            }
                        }

                            // Knot: check NURBS knots
                            try
                            {
                                var nurbs = ci.ToNurbsCurve();
                                if (nurbs != null && nurbs.Knots != null && nurbs.Knots.Count > 0)
                                {
                                    for (int k = 0; k < nurbs.Knots.Count; k++)
                                    {
                                        double kt = nurbs.Knots[k];
                                            var kp = ci.PointAt(kt);
                                            // Repeated knot values re-test the same point; the set
                                            // keeps only one "Knot".
                                            if (kp.DistanceTo(pt) <= tol)
                                                results.Add("Knot");
                                    }
                                }
                            }
                            catch { }

                        // Perpendicular / Tangent tests
                        var tangent = ci.TangentAt(t);
                        if (!tangent.IsZero)
                        {
                            var v = pt - cp;
                            double lenV = v.Length;
                            double lenT = tangent.Length;
                            // Skipped when pt lies on the curve, since v is then near zero and the
                            // angle is undefined.
                            if (lenV > RhinoMath.SqrtEpsilon && lenT > RhinoMath.SqrtEpsilon)
                            {
                                double cos = Vector3d.Multiply(v, tangent) / (lenV * lenT);
                                // Perp: abs(cos) within cos(85deg)
                                if (Math.Abs(cos) <= 0.0871557427)
                                    results.Add("Perp");
                                if (Math.Abs(Math.Abs(cos) - 1.0) <= 0.0087265355)
                                    results.Add("Tangent");
                            }
                        }
                    }
                }

                // Intersection: compare this curve against previously processed curves
                for (int j = 0; j < processedCurves.Count; j++)
                {
                    var cj = processedCurves[j];
                    var ecv = Intersection.CurveCurve(ci, cj, tol, tol);
                    if (ecv == null) continue;
                    foreach (var e in ecv)
                    {
                        var ipt = e.PointA;
                        if (ipt.DistanceTo(pt) <= tol)
                        {
                            results.Add("Intersection");
                        }
                    }
                }

                // record for later intersection checks
                processedCurves.Add(ci);
            }

            // Add "Near" when OnCurve is the only specific label
            if (results.Contains("OnCurve") && !results.Contains("End") && !results.Contains("Mid") && !results.Contains("Center") && !results.Contains("Intersection") && !results.Contains("Perp") && !results.Contains("Tangent") && !results.Contains("Quad") && !results.Contains("Point") && !results.Contains("Knot"))
            {
                results.Add("Near");
            }

            // Build a stable, alphabetically sorted list
            var output = new List<string>(results);
            // The default string sort is culture-sensitive, so the list order is stable for a
            // given culture.
            output.Sort();
            return output;
        }

        /// <summary>
        /// Determine snaps for a single curve at a single world point. Useful when you only want to classify
        /// the closeness to a selected curve rather than scanning the whole document.
        /// </summary>
        public static List<string> DetermineSnaps(Curve c, Point3d pt)
        {
            var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null gives an empty list, which callers read as "no snap".
            if (c == null) return new List<string>();

            // Falls back to 0.001 when no document is active, which may differ from the model
            // tolerance used elsewhere.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // A circle's centre lies off the curve, so Center is tested before the on-curve check.
            bool isCircle = c.TryGetCircle(out var circle);
            if (isCircle && circle.Center.DistanceTo(pt) <= tol) results.Add("Center");

            if (c.ClosestPoint(pt, out double t))
            {
                var cp = c.PointAt(t);
                if (cp.DistanceTo(pt) <= tol)
                {
                    // Every label but Center requires the point to be within tol of this curve first.
                    // An empty result therefore means "not on this curve and not at its centre".
                    results.Add("OnCurve");

                    // End / Mid
                    if (!c.IsClosed)
                    {
                        var start = c.PointAt(c.Domain.Min);
                        var end = c.PointAt(c.Domain.Max);
                        if (start.DistanceTo(cp) <= tol || end.DistanceTo(cp) <= tol)
                            results.Add("End");
                    }
                    var mid = c.PointAt((c.Domain.Min + c.Domain.Max) / 2.0);
                    if (mid.DistanceTo(cp) <= tol)
                        results.Add("Mid");

                    // If the curve is a circle, check quad
                    if (isCircle)
                    {
                        var center = circle.Center;
                        foreach (var q in new[]{center + circle.Radius * circle.Plane.XAxis, center - circle.Radius * circle.Plane.XAxis, center + circle.Radius * circle.Plane.YAxis, center - circle.Radius * circle.Plane.YAxis})
                        {
                            if (q.DistanceTo(pt) <= tol) results.Add("Quad");
                        }
                    }

                    // Knots
                    try
                    {
                        var nurbs = c.ToNurbsCurve();
                        if (nurbs != null && nurbs.Knots != null && nurbs.Knots.Count > 0)
                        {
                            for (int k = 0; k < nurbs.Knots.Count; k++)
                            {
                                    var kt = nurbs.Knots[k];
                                    var kp = c.PointAt(kt);
                                if (kp.DistanceTo(pt) <= tol) results.Add("Knot");
                            }
                        }
                    }
                    catch { }

                    // Perp / Tangent
                    var tangent = c.TangentAt(t);
                    if (!tangent.IsZero)
                    {
                        var v = pt - cp;
                        double lenV = v.Length;
                        double lenT = tangent.Length;
                        if (lenV > RhinoMath.SqrtEpsilon && lenT > RhinoMath.SqrtEpsilon)
                        {
                            double cos = Vector3d.Multiply(v, tangent) / (lenV * lenT);
                            if (Math.Abs(cos) <= 0.0871557427) results.Add("Perp");
                            if (Math.Abs(Math.Abs(cos) - 1.0) <= 0.0087265355) results.Add("Tangent");
                        }
                    }
                }
            }

            // produce an alphabetically sorted list
            var output = new List<string>(results);
            output.Sort();
            return output;
        }
    }
}
