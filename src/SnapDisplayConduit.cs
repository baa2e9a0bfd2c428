using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Snapmate
{
    public class SnapDisplayConduit : DisplayConduit
    {
        // Current points to display
        public List<Point3d> GreenPoints { get; } = new List<Point3d>();
        public List<Point3d> RedPoints { get; } = new List<Point3d>();
        // Persistent status text shown at top-left of the viewport
        public string StatusText { get; private set; } = string.Empty;

        /// <summary>
        /// Replaces both point lists rather than appending, so each run shows only its own results.
        /// A null sequence leaves that colour empty.
        /// </summary>
        public void Show(IEnumerable<Point3d> green, IEnumerable<Point3d> red)
        {
            GreenPoints.Clear();
            RedPoints.Clear();
            if (green != null)
                GreenPoints.AddRange(green);
            if (red != null)
                RedPoints.AddRange(red);
            // Enabling the conduit is what makes DrawForeground run. The command reads this state
            // to decide whether the next run clears instead.
            Enabled = true;
            // Redraw the active document
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Empties the point lists and the status text as well as disabling, so a later Show never
        /// draws stale markers.
        /// </summary>
        public void Clear()
        {
            GreenPoints.Clear();
            RedPoints.Clear();
            StatusText = string.Empty;
            Enabled = false;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Null is stored as empty, and DrawForeground skips the panel for empty text.
        /// </summary>
        public void UpdateStatus(string text)
        {
            StatusText = text ?? string.Empty;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // Marker size in world units is 50 times the model tolerance, never below 0.5. With
            // tolerance 0.01 or 0.001 it is 0.5; with 0.1 it is 5.0.
            double sizeWorld = Math.Max((RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01) * 50.0, 0.5);

            // Construction axes for consistent drawing on the construction plane
            Plane cplane = e.Viewport.ConstructionPlane();
            // Cross arms follow the view's construction plane axes, so they stay flat to the
            // cplane in any view.
            Vector3d xAxis = cplane.XAxis;
            Vector3d yAxis = cplane.YAxis;

            // Draw a small status panel in the viewport (2D screen space coordinates)
            if (!string.IsNullOrEmpty(StatusText))
            {
                var statusColor = Color.FromArgb(230, Color.Yellow);
                // place at top-left inset
                var pos = new Point2d(10, 10);
                // Position is in screen pixels, so the panel stays at the top-left however the
                // view is zoomed. Not middle-justified, so the text starts at pos instead of being
                // centred on it.
                e.Display.Draw2dText(StatusText, statusColor, pos, false);
            }

            // Draw green (connected) candidates as small round circles
            foreach (var p in GreenPoints)
            {
                // Circles lie in a plane through the point with the cplane's normal, so they sit
                // parallel to the crosses.
                var planeForCircle = new Plane(p, cplane.ZAxis);
                // draw multiple concentric circles to appear as a small filled circle
                for (double r = sizeWorld * 0.9; r > 0.05; r -= r * 0.25)
                {
                    var circ = new Circle(planeForCircle, r);
                    // Each pass shrinks r by a quarter, down to just above 0.05. With sizeWorld
                    // 0.5, r runs 0.45, 0.34, 0.25, 0.19, 0.14, 0.11, 0.08, 0.06, giving 8 rings.
                    // Larger markers get more rings.
                    e.Display.DrawCircle(circ, Color.Lime);
                }
                // also draw a plus cross in the construction plane for clarity
                var px = p - xAxis * sizeWorld;
                var pxp = p + xAxis * sizeWorld;
                var py = p - yAxis * sizeWorld;
                var pyp = p + yAxis * sizeWorld;
                e.Display.DrawLine(px, pxp, Color.Lime);
                e.Display.DrawLine(py, pyp, Color.Lime);
            }

            // Draw red (open) candidates
            foreach (var p in RedPoints)
            {
                var planeForCircle = new Plane(p, cplane.ZAxis);
                for (double r = sizeWorld * 0.9; r > 0.05; r -= r * 0.25)
                {
                    var circ = new Circle(planeForCircle, r);
                    e.Display.DrawCircle(circ, Color.OrangeRed);
                }
                // Same marker shape as the green points; only the colour differs.
                var px = p - xAxis * sizeWorld;
                var pxp = p + xAxis * sizeWorld;
                var py = p - yAxis * sizeWorld;
                var pyp = p + yAxis * sizeWorld;
                e.Display.DrawLine(px, pxp, Color.OrangeRed);
                e.Display.DrawLine(py, pyp, Color.OrangeRed);
            }
        }
    }
}
