// Stand-in for Rhino (RhinoCommon): the application, document, command, plug-in, input and key
// members that the plug-in uses, and the host's part (Host) that Rhino itself would do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
    public delegate void KeyboardHookEvent(int key);

    public static class RhinoApp
    {
        /// <summary>
        /// Prints to the console, where Rhino writes to its command line.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
#pragma warning disable CS0067 // Never raised here: Rhino raises it when idle, and only Windows uses it.
        public static event EventHandler Idle;
#pragma warning restore CS0067
        public static event KeyboardHookEvent KeyboardEvent;
        internal static void RaiseKeyboardEvent(int key) => KeyboardEvent?.Invoke(key);
    }

    public static class RhinoMath
    {
        public const double SqrtEpsilon = 1.490116119384765625E-8;
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }
        /// <summary>
        /// Fixed at 0.001 for every document here; in Rhino it is each document's own setting.
        /// </summary>
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; } = new ViewTable();
    }

    /// <summary>The document's objects; object number N is the one at index N - 1.</summary>
    public class ObjectTable : List<RhinoObject>
    {
        /// <summary>
        /// Returns the new object, where Rhino's Add returns the new object's Guid.
        /// </summary>
        public RhinoObject Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(geometry);
            Add(obj);
            return obj;
        }
        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter) => this.Where(o => (o.ObjectType & filter) != 0);
    }

    public class ViewTable
    {
        /// <summary>
        /// Runs the conduits once, for one viewport, printing what they draw, where Rhino redraws
        /// every view.
        /// </summary>
        public void Redraw() => DisplayConduit.Redraw();
    }

    /// <summary>What Rhino itself does with a plug-in: loads it, runs its commands by name, passes
    /// key presses on, and shuts it down.</summary>
    public static class Host
    {
        static readonly List<PlugIn> PlugIns = new List<PlugIn>();
        static readonly List<Command> Commands = new List<Command>();

        /// <summary>As Rhino loads a .rhp: its PlugIn subclass, one of each Command subclass, then OnLoad.</summary>
        public static void LoadPlugIn(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIns = types.Where(t => t.IsSubclassOf(typeof(PlugIn))).Select(t => (PlugIn)Activator.CreateInstance(t)).ToList();
            var commands = types.Where(t => t.IsSubclassOf(typeof(Command))).Select(t => (Command)Activator.CreateInstance(t)).ToList();
            Commands.AddRange(commands);
            foreach (var plugIn in plugIns)
            {
                PlugIns.Add(plugIn);
                if (plugIn.Load(out string error) != LoadReturnCode.Success)
                    RhinoApp.WriteLine($"{plugIn.GetType().Name} failed to load: {error}");
            }
            RhinoApp.WriteLine($"Loaded {assembly.GetName().Name}, commands: {string.Join(", ", commands.Select(c => c.EnglishName))}");
        }

        /// <summary>Runs the command of that English name on the active document; null when there is none.</summary>
        public static Result? RunCommand(string englishName) =>
            Commands.FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase))?.Run(RhinoDoc.ActiveDoc);

        public static void PressKey(int key)
        {
            RhinoApp.RaiseKeyboardEvent(key);
            UI.KeyEvents.RaiseKeyDown(key);
        }

        /// <summary>As Rhino closes: each plug-in's OnShutdown, and nothing is drawn any more.</summary>
        public static void Shutdown()
        {
            foreach (var plugIn in PlugIns) plugIn.Shutdown();
            PlugIns.Clear();
            Commands.Clear();
            DisplayConduit.EnabledConduits.Clear();
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType { None = 0, Point = 1, Curve = 4 }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }
        public GeometryBase Geometry { get; }
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// A plain property here; Rhino reads selection with IsSelected(bool), which returns an
        /// int, and changes it with Select.
        /// </summary>
        public bool IsSelected { get; set; }
        internal ObjectType ObjectType => Geometry is Curve ? ObjectType.Curve : Geometry is Point ? ObjectType.Point : ObjectType.None;
    }

    public class ObjRef
    {
        readonly RhinoObject _obj;
        internal ObjRef(RhinoObject obj) { _obj = obj; }
        public RhinoObject Object() => _obj;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>
        /// Always Interactive here, where Rhino also runs commands in Scripted mode.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        internal LoadReturnCode Load(out string errorMessage) { errorMessage = ""; return OnLoad(ref errorMessage); }
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.Input
{
    public enum GetResult { Object, Cancel }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        string _prompt = "";
        ObjRef[] _objects = Array.Empty<ObjRef>();
        public ObjectType GeometryFilter { get; set; } = ObjectType.Curve | ObjectType.Point;
        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        /// <summary>Takes the selected objects that pass the filter; with none, reads object numbers
        /// from the input, where an empty line cancels. Fewer than the minimum cancels; a maximum
        /// of 0 means no limit.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var objects = RhinoDoc.ActiveDoc.Objects;
            var picked = objects.Where(o => o.IsSelected).ToList();
            if (picked.Count == 0)
            {
                RhinoApp.WriteLine($"{_prompt} (object numbers, Enter cancels):");
                picked = (Console.ReadLine() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => int.TryParse(w, out int n) && n >= 1 && n <= objects.Count ? objects[n - 1] : null)
                    .Where(o => o != null).Distinct().ToList();
            }
            picked = picked.Where(o => (o.ObjectType & GeometryFilter) != 0).Take(maximumNumber > 0 ? maximumNumber : int.MaxValue).ToList();
            _objects = picked.Count >= Math.Max(minimumNumber, 1) ? picked.Select(o => new ObjRef(o)).ToArray() : Array.Empty<ObjRef>();
            return _objects.Length > 0 ? GetResult.Object : GetResult.Cancel;
        }

        public Result CommandResult() => _objects.Length > 0 ? Result.Success : Result.Cancel;
        public ObjRef[] Objects() => _objects;
    }
}

namespace Rhino.UI
{
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(int key) { Key = key; }
        public int Key { get; }
    }

    public static class KeyEvents
    {
        public static event EventHandler<KeyEventArgs> KeyDown;
        internal static void RaiseKeyDown(int key) => KeyDown?.Invoke(null, new KeyEventArgs(key));
    }
}
