using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Snapmate
{
    public class SnapmateCommand : Command
    {
        public SnapmateCommand()
        {
            Instance = this;
        }

        public static SnapmateCommand Instance { get; private set; }

        public override string EnglishName => "Snapmate";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
        // If the conduit is already enabled, treat this invocation as a toggle off
        var plugin = SnapmatePlugin.Instance;
        // A second run while the marks are shown only clears them and returns. It never reaches
        // selection, so analysis needs a third run.
        if (plugin != null && plugin.IsConduitEnabled)
        {
            // Clear and return success
            plugin.ClearConduit();
            return Result.Success;
        }
            // Use selected curves. No panel — the command analyzes selection and shows results in the conduit.
            var go = new GetObject();
            go.SetCommandPrompt("Select curves to analyze");
            go.GeometryFilter = ObjectType.Curve;
            // Requires at least one curve, with no upper limit. Cancel or failure returns that
            // result unchanged.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // Collect selected curves
            var selCurves = new List<CurveInfo>();
            foreach (var objRef in go.Objects())
            {
                var ro = objRef.Object();
                if (ro == null) continue;
                var c = ro.Geometry as Curve;
                if (c == null) continue;
                // The index in selCurves becomes the owner id stored on each Candidate. Later
                // lookups assume this order stays fixed.
                selCurves.Add(new CurveInfo { Curve = c, Id = ro.Id });
            }
        if (selCurves.Count == 0)
            {
                RhinoApp.WriteLine("No curves selected.");
                return Result.Nothing;
            }

            var tol = doc.ModelAbsoluteTolerance;

            // Gather closed curves (for closed detection)
            var closedCurves = new List<Curve>();
            // Closed selected curves veto red marks later. Any point within tolerance of one is
            // never reported as open.
            for (int i = 0; i < selCurves.Count; i++)
            {
                var c = selCurves[i].Curve;
                if (c != null && c.IsClosed)
                    closedCurves.Add(c);
            }

            // Build candidate points
            var candidates = new List<Candidate>();

            // Doc points
            foreach (var ro in doc.Objects.GetObjectList(ObjectType.Point))
            {
                var pt = ro.Geometry as Point;
                // Owner -1 marks points that belong to no selected curve. The red test treats
                // owner -1 docpoint and intersection sources as significant.
                if (pt != null) candidates.Add(new Candidate(pt.Location, "docpoint", -1));
            }

            // Endpoints, midpoints and control points from selected curves
            for (int i = 0; i < selCurves.Count; i++)
            {
                var c = selCurves[i].Curve;
                try
                {
                    var dom = c.Domain;
                    // Closed curves contribute no endpoints, because their start and end coincide
                    // and are not open ends.
                    if (!c.IsClosed)
                    {
                        var a = c.PointAt(dom.Min);
                        var b = c.PointAt(dom.Max);
                        candidates.Add(new Candidate(a, "endpoint", i));
                        candidates.Add(new Candidate(b, "endpoint", i));
                    }
                    // This midpoint is in parameter space, so on a non-uniformly parameterised
                    // curve it need not be halfway along the length.
                    var mid = c.PointAt((dom.Min + dom.Max) / 2.0);
                    candidates.Add(new Candidate(mid, "midpoint", i));

                    // Control points: attempt to convert and use NURBS point locations (if available)
                    try
                    {
                        var nurbs = c.ToNurbsCurve();
                        if (nurbs != null)
                        {
                            for (int pi = 0; pi < nurbs.Points.Count; pi++)
                            {
                                candidates.Add(new Candidate(nurbs.Points[pi].Location, "control", i));
                            }
                        }
                    }
                    catch { }

                    // center and quadrant points for circular / arc curves
                    Circle circ;
                    if (c.TryGetCircle(out circ))
                    {
                        candidates.Add(new Candidate(circ.Center, "circlecenter", i));
                        // quadrant points
                        candidates.Add(new Candidate(circ.Center + circ.Radius * circ.Plane.XAxis, "circlequad", i));
                        candidates.Add(new Candidate(circ.Center - circ.Radius * circ.Plane.XAxis, "circlequad", i));
                        candidates.Add(new Candidate(circ.Center + circ.Radius * circ.Plane.YAxis, "circlequad", i));
                        candidates.Add(new Candidate(circ.Center - circ.Radius * circ.Plane.YAxis, "circlequad", i));
                    }
                }
                catch { }
            }

            // Build list of all document curve objects to check for intersections
            var docCurves = new List<CurveInfo>();
            foreach (var ro in doc.Objects.GetObjectList(ObjectType.Curve))
            {
                var c = ro.Geometry as Curve;
                if (c != null) docCurves.Add(new CurveInfo { Curve = c, Id = ro.Id });
            }

            // Intersections between selected curves and all document curves.
            for (int i = 0; i < selCurves.Count; i++)
            {
                var a = selCurves[i].Curve;
                for (int j = 0; j < docCurves.Count; j++)
                {
                    var b = docCurves[j].Curve;

                    // Skip identical object pairs, by id too, since one object may hand out its
                    // geometry as different instances.
                    if (a == b || selCurves[i].Id == docCurves[j].Id) continue;

                    var ev = Intersection.CurveCurve(a, b, tol, tol);
                    if (ev == null) continue;
                    foreach (var e in ev)
                    {
                        // Only PointA is taken, and with owner -1. For overlap events this gives
                        // just the start of the overlap.
                        candidates.Add(new Candidate(e.PointA, "intersection", -1));
                    }
                }
            }

            // Merge nearby candidates (cluster)
            var merged = new List<Candidate>();
            // Greedy clustering in input order: each candidate joins the first cluster within tol.
            // The result depends on the order in which candidates were added.
            foreach (var cand in candidates)
            {
                bool used = false;
                foreach (var m in merged)
                {
                    if (m.Point.DistanceTo(cand.Point) <= tol)
                    {
                        m.Merge(cand);
                        used = true;
                        break;
                    }
                }
                if (!used) {
                    // Built with a null source, which leaves only empty owner -1 entries. The
                    // copies below then overwrite them with fresh collections, so clusters never
                    // share sets with the candidates they came from.
                    var newM = new Candidate(cand.Point, null, -1);
                    // copy owner-specific data from candidate into newly created merged candidate
                    newM.OwnerSources = cand.OwnerSources.ToDictionary(kvp => kvp.Key, kvp => new HashSet<string>(kvp.Value));
                    newM.Sources = new HashSet<string>(cand.Sources);
                    newM.OwnerPoints = cand.OwnerPoints.ToDictionary(kvp => kvp.Key, kvp => new List<Point3d>(kvp.Value));
                    merged.Add(newM);
                }
            }

            // For each merged candidate, determine snaps using core function and filter
            var greens = new List<Point3d>();
            var reds = new List<Point3d>();
            foreach (var m in merged)
            {
                // count how many selected curves the candidate snaps to
                int snapCount = 0;
                for (int i = 0; i < selCurves.Count; i++)
                {
                    // Each selected curve is classified at the cluster's averaged point, not at
                    // the points it was built from.
                    var snaps = SnapMateCore.DetermineSnaps(selCurves[i].Curve, m.Point);
                    if (snaps != null && snaps.Count > 0)
                        snapCount++;
                }

                    // Within tolerance of two or more selected curves counts as connected. Green
                    // skips the open-end test entirely.
                    if (snapCount >= 2)
                {
                    greens.Add(m.Point);
                    continue;
                }

                // Determine if this candidate is significant: explicit docpoint/intersection
                bool isSignificant = false;
                // check owner-level sources from candidate aggregation
                if (m.OwnerSources.TryGetValue(-1, out var ownerless))
                {
                    if (ownerless.Contains("docpoint") || ownerless.Contains("intersection"))
                        isSignificant = true;
                }

                // consider owner-specific endpoint sources
                bool hasEndpointSource = m.Sources.Contains("endpoint");
                // An endpoint source alone is not enough. It must come from an open curve and lie
                // near the merged point.
                if (!isSignificant && hasEndpointSource)
                {
                    // check whether any open owner curve contributed an endpoint at this point
                    foreach (var ownerKv in m.OwnerSources)
                    {
                        int owner = ownerKv.Key;
                        if (owner < 0) continue;
                        if (!ownerKv.Value.Contains("endpoint")) continue;

                        // if this owner's curve is closed, treat its endpoint as closed and do not mark significant
                        if (owner >= 0 && owner < selCurves.Count)
                        {
                            var ownerCurve = selCurves[owner].Curve;
                            if (ownerCurve != null && ownerCurve.IsClosed)
                                continue;
                        }

                        if (m.OwnerPoints.TryGetValue(owner, out var ownerPts))
                        {
                            // This is a quarter of the tolerance, with a floor of 1e-6. With tol
                            // 0.01 it is 0.0025, so an endpoint pulled away by averaging in the
                            // cluster can fail this test.
                            double nearTol = Math.Max(tol * 0.25, 1e-6);
                            foreach (var op in ownerPts)
                            {
                                // the owner endpoint counts when it lies within a small tolerance of the candidate
                                if (op.DistanceTo(m.Point) <= nearTol)
                                {
                                    isSignificant = true;
                                    break;
                                }
                            }
                        }
                        if (isSignificant) break;
                    }
                }

                // check whether this endpoint/candidate lies on any closed curve (if so, closed wins)
                bool onClosed = false;
                foreach (var cc in closedCurves)
                {
                    double t;
                    // Projection uses the full tolerance, so a point on any closed selected curve
                    // suppresses red, even if an open curve ends there.
                    if (cc.ClosestPoint(m.Point, out t))
                    {
                        var cp = cc.PointAt(t);
                        if (cp.DistanceTo(m.Point) <= tol)
                        {
                            onClosed = true;
                            break;
                        }
                    }
                }

                // A point that is neither green nor significant is dropped silently. It still
                // counts in merged.Count in the summary.
                if (isSignificant && !onClosed)
                    reds.Add(m.Point);
            }

            // Push results to conduit
            if (plugin != null)
            {
                plugin.ShowConduit(greens, reds);
                RhinoApp.WriteLine($"Analyzed {merged.Count} candidate points: {greens.Count} connected, {reds.Count} open.");
            }
            else
            {
                RhinoApp.WriteLine("Plugin instance not available to show results.");
            }

            return Result.Success;
        }

        class CurveInfo
        {
            public Curve Curve;
            public Guid Id;
        }

        class Candidate
        {
            public Point3d Point;
            /// <summary>
            /// Case-insensitive, so "Endpoint" and "endpoint" count as the same source.
            /// </summary>
            public HashSet<string> Sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // per-owner source sets: owner = index into selCurves, or -1 for global/document points
            public Dictionary<int, HashSet<string>> OwnerSources = new Dictionary<int, HashSet<string>>();
            // per-owner point lists: owners may contribute multiple points
            public Dictionary<int, List<Point3d>> OwnerPoints = new Dictionary<int, List<Point3d>>();
            /// <summary>
            /// A null or empty source still creates empty entries for the owner. The merge loop
            /// relies on this when it copies the dictionaries.
            /// </summary>
            public Candidate(Point3d p, string source, int owner)
            {
                Point = p;
                if (!string.IsNullOrEmpty(source))
                {
                    Sources.Add(source);
                    // add to owner-specific sources and points
                    if (!OwnerSources.TryGetValue(owner, out var set)) { set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); OwnerSources[owner] = set; }
                    set.Add(source);
                    if (!OwnerPoints.TryGetValue(owner, out var pts)) { pts = new List<Point3d>(); OwnerPoints[owner] = pts; }
                    pts.Add(p);
                }
                else
                {
                    // ensure owner entry exists even without source
                    OwnerSources[owner] = new HashSet<string>();
                    OwnerPoints[owner] = new List<Point3d>();
                }
            }
            public void Merge(Candidate other)
            {
                // average positions
                Point = new Point3d((Point.X + other.Point.X) / 2.0, (Point.Y + other.Point.Y) / 2.0, (Point.Z + other.Point.Z) / 2.0);
                foreach (var s in other.Sources) Sources.Add(s);
                // merge owner-specific sources and point lists
                foreach (var kv in other.OwnerSources)
                {
                    if (!OwnerSources.TryGetValue(kv.Key, out var set)) { set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); OwnerSources[kv.Key] = set; }
                    foreach (var s in kv.Value) set.Add(s);
                }
                foreach (var kv in other.OwnerPoints)
                {
                    if (!OwnerPoints.TryGetValue(kv.Key, out var plist)) { plist = new List<Point3d>(); OwnerPoints[kv.Key] = plist; }
                    // Point lists are appended without removing duplicates; only the source sets
                    // collapse repeats.
                    foreach (var pt in kv.Value) plist.Add(pt);
                }
            }
        }
    }
}
