// Stand-in for Rhino's window and command line: loads the plug-in assembly named by the first
// argument, then reads typed commands (line, polyline, circle, point, select, esc, space, exit,
// and the plug-in's command names) from the input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Geometry;

// Words after the command are numbers, taken three to a point, with all and none read as 0;
// geometry words add objects, select picks by object number, and other words run the plug-in's
// commands.
var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
Host.LoadPlugIn(Assembly.LoadFrom(Path.GetFullPath(args[0])));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        var n = words.Skip(1).Select(w => w == "all" || w == "none" ? 0 : double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        var points = Enumerable.Range(0, n.Length / 3).Select(i => new Point3d(n[3 * i], n[3 * i + 1], n[3 * i + 2])).ToArray();
        GeometryBase added = words[0] switch
        {
            "line" when points.Length == 2 => new PolylineCurve(points),
            "polyline" when points.Length >= 2 => new PolylineCurve(points),
            "circle" when n.Length == 4 => new ArcCurve(new Circle(new Plane(points[0], new Vector3d(0, 0, 1)), n[3])),
            "point" when points.Length == 1 => new Point(points[0]),
            _ => null,
        };
        if (added != null)
        {
            doc.Objects.Add(added);
            RhinoApp.WriteLine($"Added {words[0]} {doc.Objects.Count}");
        }
        else if (words[0] == "select")
        {
            for (int i = 0; i < doc.Objects.Count; i++)
                doc.Objects[i].IsSelected = words.ElementAtOrDefault(1) == "all" || n.Contains(i + 1);
            RhinoApp.WriteLine($"{doc.Objects.Count(o => o.IsSelected)} selected");
        }
        else if (words[0] == "esc" || words[0] == "space")
            Host.PressKey(words[0] == "esc" ? 27 : 32);
        else if (Host.RunCommand(words[0]) is { } result)
            RhinoApp.WriteLine($"{words[0]}: {result}");
        else
            RhinoApp.WriteLine($"Unknown command or wrong numbers: {line}");
    }
    catch (FormatException)
    {
        RhinoApp.WriteLine($"Not a number in: {line}");
    }
}
Host.Shutdown();
