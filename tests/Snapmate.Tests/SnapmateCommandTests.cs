using System;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace Snapmate.Tests
{
    public class SnapmateCommandTests : HostTest
    {
        const string Green = "draw points Lime RoundSimple size 4: ";
        const string Red = "draw points Red RoundSimple size 4: ";

        [Fact]
        public void MarksTheJoinGreenAndTheOpenEndsRed()
        {
            Add(Line(0, 0, 10, 0));
            Add(Line(10, 0, 10, 10));

            var output = RunSnapmate();

            // The lines span 0 to 10 in x and y and lie at z 0, so the expected box is theirs
            // grown by 1 each way.
            Assert.Contains("bounding box -1,-1,-1 to 11,11,1", output);
            Assert.Contains(Green + "(10,0,0)", output);
            Assert.Contains(Red + "(0,0,0) (10,10,0)", output);
            Assert.Contains("Analyzed 5 candidate points: 1 connected, 2 open.", output);
        }

        [Fact]
        public void FindsJointsOnCirclesAndTJoints()
        {
            Add(Line(0, 0, 10, 0));
            Add(Line(5, 0, 5, 5));
            Assert.Contains(Green + "(5,0,0)", RunSnapmate());
            // Esc clears the markers; otherwise the next run would only clear them instead of
            // analysing.
            Host.PressKey(27);

            // Add uses the fixture's Doc, which is no longer active, so objects go into the new
            // active document directly.
            RhinoDoc.ActiveDoc = new RhinoDoc();
            RhinoDoc.ActiveDoc.Objects.Add(Circle(0, 0, 5)).IsSelected = true;
            RhinoDoc.ActiveDoc.Objects.Add(Line(5, 0, 10, 0)).IsSelected = true;
            var output = RunSnapmate();
            Assert.Contains(Green + "(5,0,0)", output);
            Assert.Contains(Red + "(10,0,0)", output);
            Assert.Contains("Analyzed 11 candidate points: 1 connected, 1 open.", output);
            Host.PressKey(27);

            RhinoDoc.ActiveDoc = new RhinoDoc();
            RhinoDoc.ActiveDoc.Objects.Add(Circle(0, 0, 5)).IsSelected = true;
            RhinoDoc.ActiveDoc.Objects.Add(Line(0, 0, 0, 2)).IsSelected = true;
            output = RunSnapmate();
            Assert.Contains(Green + "(0,0,0)", output);
            Assert.Contains(Red + "(0,2,0)", output);
        }

        [Theory]
        [InlineData(true, Red)]
        [InlineData(false, Red + "(0,5,0) (-5,5,0) (5,5,0)")]
        public void ADocumentPointIsRedUnlessOnASelectedClosedCurve(bool closed, string reds)
        {
            Add(new Point(P(0, 5)), selected: false);
            Add(closed ? Circle(0, 0, 5) : Line(-5, 5, 5, 5));
            Assert.Contains(reds, RunSnapmate());
        }

        [Fact]
        public void AnUnselectedCurveCrossingASelectedOneMakesARedPoint()
        {
            Add(Line(0, 0, 10, 0));
            Add(Line(5, -5, 5, 5), selected: false);
            var output = RunSnapmate();
            // Green alone here means the green list is drawn empty.
            Assert.Contains(Green, output);
            Assert.Contains(Red + "(0,0,0) (10,0,0) (5,0,0)", output);
        }

        [Fact]
        public void AnEmptyPickCancelsAndDrawsNothing()
        {
            Add(Line(0, 0, 10, 0), selected: false);
            Console.SetIn(new StringReader("\n"));
            Assert.Equal(Result.Cancel, Host.RunCommand("Snapmate"));
            Assert.Equal(new[] { "Select curves to analyze (object numbers, Enter cancels):" }, Output());
        }

        [Fact]
        public void EscClearsTheMarkersAndOtherKeysDoNothing()
        {
            Add(Line(0, 0, 10, 0));
            RunSnapmate();

            // Key 65 leaves the markers, so a redraw still draws the red ends.
            Host.PressKey(65);
            Doc.Views.Redraw();
            Assert.Contains(Red + "(0,0,0) (10,0,0)", Output());

            Host.PressKey(27);
            Assert.Equal(new[] { "Markers cleared." }, Output());
            // Once cleared, a redraw and a space press print nothing.
            Doc.Views.Redraw();
            Host.PressKey(32);
            Assert.Empty(Output());
        }

        [Fact]
        public void RunningAgainClearsAndTheThirdRunAnalyses()
        {
            Add(Line(0, 0, 10, 0));
            RunSnapmate();
            // A run while markers are shown only clears them; the third run analyses again.
            Assert.Equal(new[] { "Markers cleared." }, RunSnapmate());
            Assert.Contains("Analyzed 3 candidate points: 0 connected, 2 open.", RunSnapmate());
        }

        [Fact]
        public void ShutdownUnhooksTheKeys()
        {
            Add(Line(0, 0, 10, 0));
            RunSnapmate();
            Host.Shutdown();
            // Esc after shutdown prints no "Markers cleared."
            Host.PressKey(27);
            Assert.Empty(Output());
        }
    }
}
