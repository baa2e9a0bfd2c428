/*
 * Shows the snap conduit with two green points, one red point and a status line, checks what one
 * redraw prints, then checks that clearing it and a null green list print no green.
 */
using System.Linq;
using Xunit;

namespace Snapmate.Tests
{
    public class SnapDisplayConduitTests : HostTest
    {
        [Fact]
        public void DrawsRingsCrossesAndTheStatusLineUntilCleared()
        {
            var conduit = new SnapDisplayConduit();
            conduit.Show(new[] { P(0, 0), P(5, 0) }, new[] { P(10, 10) });
            conduit.UpdateStatus("2 connected, 1 open");
            // Drops what Show and UpdateStatus printed, so only the redraw's lines are read next.
            Output();

            Doc.Views.Redraw();
            var drawn = Output();
            Assert.Equal("draw text Yellow alpha 230 \"2 connected, 1 open\" at (10,10)", drawn[0]);
            Assert.Equal(16, drawn.Count(l => l.StartsWith("draw circle Lime ")));
            Assert.Equal(8, drawn.Count(l => l.StartsWith("draw circle OrangeRed centre (10,10,0) ")));
            Assert.Contains("draw circle Lime centre (0,0,0) radius 0.45", drawn);
            Assert.Contains("draw line Lime (-0.5,0,0) to (0.5,0,0)", drawn);
            Assert.Contains("draw line Lime (5,-0.5,0) to (5,0.5,0)", drawn);
            Assert.Equal(2, drawn.Count(l => l.StartsWith("draw line OrangeRed ")));
            // 31 is the status text plus, for each of the three points, 8 rings and a 2-line
            // cross: 1 + 3 × 10.
            Assert.Equal(31, drawn.Length);

            conduit.Clear();
            Assert.Empty(Output());

            conduit.Show(null, new[] { P(1, 1) });
            Assert.DoesNotContain(Output(), l => l.Contains("Lime"));
        }
    }
}
