/*
 * Shows two sets of 3D points as green and red markers in Rhino viewports through a display
 * conduit, and removes them when Escape or Space is pressed. Key presses can arrive by up to three
 * independent routes: RhinoApp.KeyboardEvent found by reflection, a Rhino.UI.KeyEvents.KeyDown
 * event found by scanning loaded assemblies, and, on Windows, an Idle-time poll of the Escape key.
 * Every route ends in ClearConduit. At most one conduit is held in _conduit at a time, so
 * ShowConduit first disposes any existing one. OnShutdown detaches the handlers whose delegates
 * OnLoad stored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Display;
using System.Drawing;

namespace Snapmate
{
    public class SnapmatePlugin : PlugIn
    {
        /// <summary>
        /// Null whenever no markers are shown; only ShowConduit and ClearConduit assign it.
        /// </summary>
        private MarkerConduit _conduit;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed plugin.
        /// </summary>
        public static SnapmatePlugin Instance { get; private set; }

        // Keep reflection delegates so we can unsubscribe on shutdown
        private Delegate rhinoAppKeyboardDelegate;
        /// <summary>
        /// Reflection-created delegates are stored because RemoveEventHandler needs the same
        /// delegate instance that was added.
        /// </summary>
        private Delegate rhinoUIKeyEventsDelegate;

        // Windows polling state (if used)
        private bool _escWasDown = false;

        // DLL import for Windows polling (optional)
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        public SnapmatePlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// False both when nothing is shown and when a conduit exists but is disabled.
        /// </summary>
        public bool IsConduitEnabled => _conduit != null && _conduit.Enabled;


        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // One try covers all three hooks, so an exception in an early step skips the later
            // steps, but the plugin still loads.
            try
            {
                // 1) Try to hook RhinoApp.KeyboardEvent if present (modern Rhino editions)
                var eventInfo = typeof(RhinoApp).GetEvent("KeyboardEvent");
                // GetEvent returns null when this Rhino build has no such event, so this hook is
                // simply skipped.
                if (eventInfo != null)
                {
                    // The handler is private, so NonPublic | Instance is needed to find it by
                    // name.
                    var mi = this.GetType().GetMethod(nameof(OnRhinoAppKeyboardEvent), BindingFlags.NonPublic | BindingFlags.Instance);
                    if (mi != null)
                    {
                        // CreateDelegate throws if the handler's signature does not fit the
                        // event's handler type, and the outer catch then ends OnLoad early.
                        var del = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, mi);
                        // The target is null because the event is static.
                        eventInfo.AddEventHandler(null, del);
                        rhinoAppKeyboardDelegate = del;
                        RhinoApp.WriteLine("Snapmate: Hooked RhinoApp.KeyboardEvent");
                    }
                }

                // 2) Try reflection-based hook for Rhino.UI.KeyEvents.KeyDown (older WIP builds)
                Type keyEventsType = null;
                // search loaded assemblies for Rhino.UI.KeyEvents
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly that defines the type wins, and reflection errors from
                    // any single assembly are ignored so the scan continues.
                    try
                    {
                        keyEventsType = asm.GetType("Rhino.UI.KeyEvents");
                        if (keyEventsType != null) break;
                    }
                    catch { /* ignore assemblies that can't be reflected */ }
                }

                if (keyEventsType != null)
                {
                    var keyDownEvent = keyEventsType.GetEvent("KeyDown");
                    if (keyDownEvent != null)
                    {
                        var mi = this.GetType().GetMethod(nameof(OnRhinoUIKeyDown), BindingFlags.NonPublic | BindingFlags.Instance);
                        if (mi != null)
                        {
                            var del = Delegate.CreateDelegate(keyDownEvent.EventHandlerType, this, mi);
                            keyDownEvent.AddEventHandler(null, del);
                            rhinoUIKeyEventsDelegate = del;
                            RhinoApp.WriteLine("Snapmate: Hooked Rhino.UI.KeyEvents");
                        }
                    }
                }

                // 3) OS fallback polling (Windows only)
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Idle is raised repeatedly while Rhino is idle, so the key state is sampled
                    // on each tick. This route only detects Escape, not Space.
                    RhinoApp.Idle += OnIdleCheckEsc_Windows;
                    RhinoApp.WriteLine("Snapmate: Windows ESC polling enabled (Idle + GetAsyncKeyState)");
                }
                else
                {
                    RhinoApp.WriteLine("Snapmate: Non-Windows detected (ESC/Space via Rhino key events)");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Snapmate: OnLoad subscribe failed: " + ex.Message);
            }

            // Success is returned even when no hook could be attached.
            return LoadReturnCode.Success;
        }

        // Windows polling implementation (active fallback on Windows only)
        private void OnIdleCheckEsc_Windows(object sender, EventArgs e)
        {
            // GetAsyncKeyState sets the high bit 0x8000 while the key is currently held down.
            bool down = (GetAsyncKeyState(0x1B) & 0x8000) != 0; // VK_ESCAPE
            // Clears only on the up-to-down transition. For Idle ticks that read up, down, down,
            // up, ClearConduit runs once, on the second tick.
            if (down && !_escWasDown)
            {
                ClearConduit();
            }
            _escWasDown = down;
        }

        // Handler for RhinoApp.KeyboardEvent (modern approach) — method name matches lookup above
        private void OnRhinoAppKeyboardEvent(int key)
        {
            // Listen for ESC (27) and Space (32). Some platforms may map keys differently.
            if (key == 27 || key == 53 || key == 32) // 53 seen in some Rhino WIPs for Escape, Space=32
            {
                // Any of the three codes clears the markers; 53 is treated as Escape per the note
                // above.
                ClearConduit();
            }
        }

        // Reflection-based handler for Rhino.UI.KeyEvents.KeyDown (older WIP)
        private void OnRhinoUIKeyDown(object sender, EventArgs e)
        {
            try
            {
                var evtType = e.GetType();
                // Try property names commonly used
                var keyProp = evtType.GetProperty("Key") ?? evtType.GetProperty("KeyCode") ?? evtType.GetProperty("VirtualKey");
                if (keyProp == null) return;

                var keyVal = keyProp.GetValue(e);
                if (keyVal == null) return;

                // If the property is an int, compare numerically
                if (keyVal is int ik)
                {
                    // An int key is handled here and returns, so the string comparison below is
                    // never reached for ints.
                    if (ik == 27 || ik == 32) ClearConduit();
                    return;
                }

                // Otherwise compare ToString
                var s = keyVal.ToString();
                if (s.Equals("Escape", StringComparison.OrdinalIgnoreCase) || s.Equals("Space", StringComparison.OrdinalIgnoreCase))
                {
                    ClearConduit();
                }
            }
            catch
            {
                // swallow, this is best-effort compatibility
            }
        }

        /// <summary>
        /// The lists are stored by reference, so later changes the caller makes to them show up on
        /// the next redraw.
        /// </summary>
        public void ShowConduit(List<Point3d> green, List<Point3d> red)
        {
            if (_conduit != null)
            {
                // Errors from the old conduit are ignored so the replacement still happens.
                try { _conduit.Enabled = false; _conduit.Dispose(); } catch { }
                _conduit = null;
            }

            _conduit = new MarkerConduit(green, red);
            // Enabling the conduit makes the display pipeline start calling its draw overrides.
            _conduit.Enabled = true;

            // Without an active document nothing redraws here, and the markers appear on the next
            // redraw.
            RhinoDoc.ActiveDoc?.Views.Redraw();
            RhinoApp.WriteLine("Markers shown. Press ESC (or Space) to clear.");
        }

        public void ClearConduit()
        {
            // Returns early when nothing is shown, so several hooks firing for one key press clear
            // only once. On Windows, Escape may reach both KeyboardEvent and the Idle poll.
            if (_conduit == null) return;

            try
            {
                _conduit.Enabled = false;
                _conduit.Dispose();
                _conduit = null;
                RhinoDoc.ActiveDoc?.Views.Redraw();
                RhinoApp.WriteLine("Markers cleared.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error clearing Snapmate conduit: " + ex.Message);
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                // Unsubscribe Rhino.Idle if we used it
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    RhinoApp.Idle -= OnIdleCheckEsc_Windows;
                }

                // Unsubscribe RhinoApp.KeyboardEvent
                if (rhinoAppKeyboardDelegate != null)
                {
                    // The EventInfo is looked up again here because only the delegate was stored.
                    var eventInfo = typeof(RhinoApp).GetEvent("KeyboardEvent");
                    eventInfo?.RemoveEventHandler(null, rhinoAppKeyboardDelegate);
                    rhinoAppKeyboardDelegate = null;
                }

                // Unsubscribe Rhino.UI.KeyEvents.KeyDown via reflection
                if (rhinoUIKeyEventsDelegate != null)
                {
                    // Repeats the same assembly scan as OnLoad to find the event to detach from.
                    Type keyEventsType = null;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            keyEventsType = asm.GetType("Rhino.UI.KeyEvents");
                            if (keyEventsType != null) break;
                        }
                        catch { }
                    }
                    if (keyEventsType != null)
                    {
                        var keyDownEvent = keyEventsType.GetEvent("KeyDown");
                        keyDownEvent?.RemoveEventHandler(null, rhinoUIKeyEventsDelegate);
                    }
                    // The stored delegate is dropped even if the type can no longer be found.
                    rhinoUIKeyEventsDelegate = null;
                }
            }
            catch { }

            base.OnShutdown();
        }
    }


    /// <summary>
    /// Draws the two point lists supplied by SnapmatePlugin.ShowConduit and widens the view bounds
    /// so those points are included.
    /// </summary>
    internal class MarkerConduit : DisplayConduit
    {
        /// <summary>
        /// Set to null by Dispose; every override checks for null before using these lists.
        /// </summary>
        private List<Point3d> _green;
        private List<Point3d> _red;

        public MarkerConduit(List<Point3d> green, List<Point3d> red)
        {
            _green = green;
            _red = red;
        }

        /// <summary>
        /// After this runs, the conduit is disabled and draws nothing, because both lists are null.
        /// </summary>
        public void Dispose()
        {
            try { if (Enabled) Enabled = false; _green = null; _red = null; } catch { }
        }

        /// <summary>
        /// Each point contributes a box inflated by 1.0 on every side. For example, (5,0,0) gives
        /// (4,-1,-1) to (6,1,1), so views that fit to the scene bounds keep isolated markers
        /// visible.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (_green != null)
            {
                foreach (var p in _green)
                {
                    var bb = new BoundingBox(p, p);
                    bb.Inflate(1.0);
                    e.IncludeBoundingBox(bb);
                }
            }
            if (_red != null)
            {
                foreach (var p in _red)
                {
                    var bb = new BoundingBox(p, p);
                    bb.Inflate(1.0);
                    e.IncludeBoundingBox(bb);
                }
            }
        }

        /// <summary>
        /// Drawn in the foreground pass at 4 pixels. Red is drawn after green, so a red marker
        /// covers a green one at the same point.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);
            if (_green != null)
                e.Display.DrawPoints(_green, PointStyle.RoundSimple, 4, Color.Lime);

            if (_red != null)
                e.Display.DrawPoints(_red, PointStyle.RoundSimple, 4, Color.Red);
        }
    }
}
