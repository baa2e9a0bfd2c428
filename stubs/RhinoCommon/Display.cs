// Stand-in for Rhino's display (RhinoCommon): conduits that the host's redraw calls, and a
// pipeline that prints one line for each thing drawn instead of drawing it on a screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { RoundSimple }

    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();

        public bool Enabled
        {
            get => EnabledConduits.Contains(this);
            set { EnabledConduits.Remove(this); if (value) EnabledConduits.Add(this); }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }

        /// <summary>The host's redraw of one viewport: every enabled conduit gives its bounding
        /// box, then draws in the foreground.</summary>
        internal static void Redraw()
        {
            var box = new CalculateBoundingBoxEventArgs();
            foreach (var c in EnabledConduits.ToList()) c.CalculateBoundingBox(box);
            if (box.BoundingBox != null) RhinoApp.WriteLine($"bounding box {box.BoundingBox}");
            var draw = new DrawEventArgs();
            foreach (var c in EnabledConduits.ToList()) c.DrawForeground(draw);
        }
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        internal BoundingBox? BoundingBox;
        public void IncludeBoundingBox(BoundingBox box)
        {
            if (BoundingBox is BoundingBox b)
                box = new BoundingBox(
                    new Point3d(Math.Min(b.Min.X, box.Min.X), Math.Min(b.Min.Y, box.Min.Y), Math.Min(b.Min.Z, box.Min.Z)),
                    new Point3d(Math.Max(b.Max.X, box.Max.X), Math.Max(b.Max.Y, box.Max.Y), Math.Max(b.Max.Z, box.Max.Z)));
            BoundingBox = box;
        }
    }

    public class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public RhinoViewport Viewport { get; } = new RhinoViewport();
    }

    public class RhinoViewport
    {
        /// <summary>The world XY plane.</summary>
        public Plane ConstructionPlane() => new Plane(new Point3d(0, 0, 0), new Vector3d(0, 0, 1));
    }

    public class DisplayPipeline
    {
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int size, Color color) =>
            Print("points", color, $"{style} size {size}: " + string.Join(" ", points.Select(p => $"({p})")));
        public void Draw2dText(string text, Color color, Point2d screenPoint, bool middleJustified) =>
            Print("text", color, $"\"{text}\" {(middleJustified ? "centred on" : "at")} ({Point3d.Format(screenPoint.X)},{Point3d.Format(screenPoint.Y)})");
        public void DrawCircle(Circle circle, Color color) =>
            Print("circle", color, $"centre ({circle.Center}) radius {Point3d.Format(circle.Radius)}");
        public void DrawLine(Point3d from, Point3d to, Color color) => Print("line", color, $"({from}) to ({to})");

        static void Print(string kind, Color color, string what)
        {
            // The colour by name where one has its red, green and blue, and its alpha when not opaque.
            var name = Enum.GetValues<KnownColor>().Select(Color.FromKnownColor)
                .FirstOrDefault(k => !k.IsSystemColor && k.A == 255 && k.R == color.R && k.G == color.G && k.B == color.B);
            var colour = (name.IsEmpty ? color.Name : name.Name) + (color.A < 255 ? $" alpha {color.A}" : "");
            RhinoApp.WriteLine($"draw {kind} {colour} {what}");
        }
    }
}
