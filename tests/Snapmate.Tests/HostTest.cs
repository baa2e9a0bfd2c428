using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Snapmate;
using Xunit;

// The host's state (active document, plug-in, conduits, key events) is static, as in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Snapmate.Tests
{
    /// <summary>A new document with the plug-in loaded through the stand-in host, as stubs/Rhino
    /// does, and what the host prints captured.</summary>
    public abstract class HostTest : IDisposable
    {
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _output = new StringWriter();
        protected readonly RhinoDoc Doc = RhinoDoc.ActiveDoc = new RhinoDoc();

        protected HostTest()
        {
            Console.SetOut(_output);
            Host.LoadPlugIn(typeof(SnapmatePlugin).Assembly);
            Output();
        }

        public void Dispose()
        {
            Host.Shutdown();
            Console.SetOut(_console);
        }

        protected static Point3d P(double x, double y) => new Point3d(x, y, 0);
        protected static Curve Line(double x0, double y0, double x1, double y1) => new PolylineCurve(new[] { P(x0, y0), P(x1, y1) });
        protected static Curve Circle(double x, double y, double r) => new ArcCurve(new Circle(new Plane(P(x, y), new Vector3d(0, 0, 1)), r));

        protected RhinoObject Add(GeometryBase geometry, bool selected = true)
        {
            var obj = Doc.Objects.Add(geometry);
            obj.IsSelected = selected;
            return obj;
        }

        /// <summary>The lines printed since the last call.</summary>
        protected string[] Output()
        {
            var lines = _output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            _output.GetStringBuilder().Clear();
            return lines;
        }

        /// <summary>Runs Snapmate by name, with typed input for its prompt, and returns what it printed.</summary>
        protected string[] RunSnapmate(string typed = "")
        {
            Console.SetIn(new StringReader(typed));
            Host.RunCommand("Snapmate");
            return Output();
        }
    }
}
