/*
 * Checks the snap names the core gives at a point, in a document of two lines joined at (10,0), a
 * radius-5 circle centred at (20,0) and a point at (3,0).
 */
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace Snapmate.Tests
{
    public class SnapMateCoreTests : HostTest
    {
        readonly System.Guid _secondLine;

        public SnapMateCoreTests()
        {
            Add(Line(0, 0, 10, 0));
            _secondLine = Add(Line(10, 0, 10, 10)).Id;
            Add(Circle(20, 0, 5));
            Add(new Point(P(3, 0)));
        }

        [Fact]
        public void NamesTheSnapsAtAJointAgainstTheWholeDocument()
        {
            Assert.Equal(new[] { "End", "Intersection", "Knot", "OnCurve" }, SnapMateCore.DetermineSnaps(Doc, P(10, 0)));
        }

        /// <summary>
        /// In the last case y = 0.0005 puts the point half the document's 0.001 tolerance off the
        /// first line.
        /// </summary>
        [Theory]
        [InlineData(10, 0, true, "End Knot OnCurve")]
        [InlineData(20, 5, false, "Knot OnCurve Quad")]
        [InlineData(20, 0, false, "Center")]
        [InlineData(3, 0, false, "OnCurve Point")]
        [InlineData(7, 0, false, "Near OnCurve")]
        [InlineData(5, 0.0005, false, "Mid OnCurve Perp")]
        public void SnapRules(double x, double y, bool excludeSecondLine, string expected)
        {
            // Passing the second line's Id drops Intersection at (10,0), leaving the first line's
            // End, Knot and OnCurve.
            var snaps = SnapMateCore.DetermineSnaps(Doc, P(x, y), excludeSecondLine ? _secondLine : null);
            Assert.Equal(expected, string.Join(" ", snaps));
        }
    }
}
