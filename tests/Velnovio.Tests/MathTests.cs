/*
 * Tests of Vector2F, Ray2F, Quadrilateral and Box from Velnovio.Math, checked against worked
 * coordinates. MathAssert compares vectors with an absolute tolerance of 1e-4. It compares
 * quadrilaterals by their corner set, rounded to three decimals and sorted, so rotated shapes can
 * be checked without knowing which corner lands in which slot.
 */
using System;
using System.Drawing;
using System.Linq;
using Velnovio.Math;
using Xunit;

namespace Velnovio.Tests
{
    /// <summary>
    /// Covers Vector2F arithmetic and angle conversion, and Ray2F points and headings.
    /// </summary>
    public class VectorMathTests
    {
        /// <summary>
        /// A const so that it can appear in InlineData, which accepts only compile-time constants.
        /// </summary>
        private const float HalfPi = (float)(System.Math.PI / 2);

        [Fact]
        public void Operators_WorkComponentWise()
        {
            var a = new Vector2F(6, -4);
            var b = new Vector2F(2, 8);

            MathAssert.Vector(8, 4, a + b);
            MathAssert.Vector(4, -12, a - b);
            // Multiplying two vectors is component-wise: (6*2, -4*8) = (12, -32). The cross
            // product is 6*8 - (-4)*2 = 56.
            MathAssert.Vector(12, -32, a * b);
            MathAssert.Vector(18, -12, a * 3);
            MathAssert.Vector(3, -0.5f, a / b);
            MathAssert.Vector(3, -2, a / 2);
            Assert.Equal(56f, Vector2F.CrossProduct(a, b));
        }

        [Fact]
        public void DivideByVector_ZeroComponentGivesZeroThere()
        {
            // A zero component in the divisor yields 0 in that component instead of an infinity.
            MathAssert.Vector(0, -2, new Vector2F(6, -4) / new Vector2F(0, 2));
            MathAssert.Vector(3, 0, new Vector2F(6, -4) / new Vector2F(2, 0));
        }

        [Fact]
        public void Zero_IsAFreshInstanceEachTime()
        {
            // Writing through one Zero must not change the next one that is read.
            Vector2F.Zero.X = 5;

            MathAssert.Vector(0, 0, Vector2F.Zero);
        }

        [Theory]
        [InlineData(0, -1, 0)]
        [InlineData(1, 0, HalfPi)]
        [InlineData(5, 0, HalfPi)]
        [InlineData(0, 1, (float)System.Math.PI)]
        [InlineData(-1, 0, -HalfPi)]
        public void VectorToAngle_ZeroPointsToNegativeYAndTurnsTowardsPositiveX(float x, float y, float angle)
        {
            // Only direction matters, since (5,0) and (1,0) give the same quarter turn. The
            // precision argument compares to four decimal places.
            Assert.Equal(angle, Vector2F.VectorToAngle(new Vector2F(x, y)), 4);
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(0.5f)]
        [InlineData(2.5f)]
        [InlineData(-1.2f)]
        public void AngleToVector_RoundTripsThroughVectorToAngle(float angle)
        {
            Vector2F vector = Vector2F.AngleToVector(angle);

            // The vector has unit length and converts back to the same angle.
            Assert.Equal(1.0, System.Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y), 4);
            Assert.Equal(angle, Vector2F.VectorToAngle(vector), 4);
        }

        [Fact]
        public void GetPoint_IsOriginPlusDirectionTimesT()
        {
            var ray = new Ray2F(new Vector2F(1, 2), new Vector2F(3, -1));

            MathAssert.Vector(1, 2, ray.GetPoint(0));
            // At t = 2: (1,2) + 2*(3,-1) = (7,0).
            MathAssert.Vector(7, 0, ray.GetPoint(2));
        }

        [Theory]
        [InlineData(0, 0, 3, -1, 0.75f, -0.25f)]
        [InlineData(2, 2, -1, 2, -1, 0)]
        [InlineData(1, 1, -1, -3, -1 / 3f, -2 / 3f)]
        [InlineData(4, 4, 4, 4, 0, 0)]
        public void GetHeading_DividesDeltaByManhattanLength(float sx, float sy, float ex, float ey, float hx, float hy)
        {
            // The delta is divided by |dx| + |dy|. (3,-1) over 4 gives (0.75,-0.25), (-2,-4) over
            // 6 gives (-1/3,-2/3), and a zero delta gives (0,0), not NaN.
            MathAssert.Vector(hx, hy, Ray2F.GetHeading(new Vector2F(sx, sy), new Vector2F(ex, ey)));
        }
    }

    /// <summary>
    /// Covers Quadrilateral corner ordering, containment, intersection, area, centre, rotation and
    /// re-centring, and how Box holds its base.
    /// </summary>
    public class QuadrilateralMathTests
    {
        private const float QuarterTurn = (float)(System.Math.PI / 2);

        /// <summary>Bottom edge (0,0)-(6,0), top edge (2,2)-(4,2).</summary>
        private static Quadrilateral Trapezoid()
        {
            // Arguments go top-left, top-right, bottom-left, bottom-right, matching the slots that
            // the constructor test swaps.
            return new Quadrilateral(new Vector2F(2, 2), new Vector2F(4, 2), new Vector2F(0, 0), new Vector2F(6, 0));
        }

        [Fact]
        public void Constructor_PutsLargerYOnTopAndLargerXOnRight()
        {
            // Every corner is passed in the opposite slot.
            var q = new Quadrilateral(new Vector2F(10, 0), new Vector2F(0, 0), new Vector2F(10, 5), new Vector2F(0, 5));

            MathAssert.Vector(0, 5, q.TopLeft);
            MathAssert.Vector(10, 5, q.TopRight);
            MathAssert.Vector(0, 0, q.BottomLeft);
            MathAssert.Vector(10, 0, q.BottomRight);
            // Width and height are 10 and 5 once the corners are sorted, and the trapezoid's
            // unequal top and bottom edges keep it from being a rectangle.
            Assert.Equal(10f, q.Width);
            Assert.Equal(5f, q.Height);
            Assert.True(q.IsRectangle);
            Assert.False(Trapezoid().IsRectangle);
        }

        [Theory]
        [InlineData(2, 2, 3, 3, true)]
        [InlineData(0, 0, 10, 10, true)]
        [InlineData(8, 8, 5, 5, false)]
        [InlineData(-1, 2, 3, 3, false)]
        [InlineData(20, 20, 5, 5, false)]
        public void Contains_OnlyWhenEntirelyInside(float x, float y, float w, float h, bool expected)
        {
            // The rectangle (x, y, width, height) must lie within 0..10 on both axes. Touching the
            // edges still counts, as the whole square shows, while (8,8,5,5), which reaches 13,
            // does not.
            Assert.Equal(expected, new Quadrilateral(0, 0, 10, 10).Contains(new RectangleF(x, y, w, h)));
        }

        [Theory]
        [InlineData(5, 5, 10, 10, true)]
        [InlineData(-5, 4, 20, 2, true)]
        [InlineData(20, 20, 5, 5, false)]
        [InlineData(11, 0, 5, 10, false)]
        [InlineData(2, 2, 3, 3, true)]
        public void IntersectsWith_WhenEdgesCross(float x, float y, float w, float h, bool expected)
        {
            var q = new Quadrilateral(0, 0, 10, 10);

            // (-5,4,20,2) crosses both sides with no corner inside, and (2,2,3,3) lies fully
            // inside with no edge crossing; both count. Each case is also checked the other way
            // round, with the rectangle built as a Quadrilateral.
            Assert.Equal(expected, q.IntersectsWith(new RectangleF(x, y, w, h)));
            Assert.Equal(expected, new Quadrilateral(x, y, w, h).IntersectsWith(q));
        }

        [Fact]
        public void GetArea_IsEnclosedArea()
        {
            Assert.Equal(20f, new Quadrilateral(0, 0, 10, 2).GetArea(), 4);
            // The trapezoid's area is (6 + 2) / 2 * 2 = 8.
            Assert.Equal(8f, Trapezoid().GetArea(), 4);
        }

        [Fact]
        public void Center_IsWhereTheDiagonalsCross()
        {
            MathAssert.Vector(5, 1, new Quadrilateral(0, 0, 10, 2).Center);
            // The diagonals (0,0)-(4,2) and (6,0)-(2,2) meet at (3,1.5), whereas the mean of the
            // corners would be (3,1).
            MathAssert.Vector(3, 1.5f, Trapezoid().Center);
        }

        [Fact]
        public void Rotate_TakesRadiansAndTurnsAboutCenter()
        {
            var q = new Quadrilateral(0, 0, 10, 2);

            q.Rotate(QuarterTurn);

            // The 10 by 2 rectangle centred on (5,1) turns into a 2 by 10 one: x spans 5 ± 1 and y
            // spans 1 ± 5.
            MathAssert.Corners(q, (4, -4), (4, 6), (6, -4), (6, 6));
            Assert.Equal(20f, q.GetArea(), 3);
        }

        [Fact]
        public void RotateByVector_TurnsFromTheOriginalPositionEachTime()
        {
            var q = new Quadrilateral(0, 0, 10, 2);

            q.Rotate(new Vector2F(1, 0));
            q.Rotate(new Vector2F(1, 0));

            // Two calls give the same corners as one quarter turn, so the second call does not add
            // to the first.
            MathAssert.Corners(q, (4, -4), (4, 6), (6, -4), (6, 6));
        }

        [Fact]
        public void CenterOnVector_MovesShapeAndResetToOriginReturnsThere()
        {
            var q = new Quadrilateral(0, 0, 10, 2);

            q.CenterOnVector(new Vector2F(20, 30));

            MathAssert.Vector(20, 30, q.Center);
            // Moving the centre from (5,1) to (20,30) shifts every corner by (15,29).
            MathAssert.Corners(q, (15, 29), (15, 31), (25, 29), (25, 31));

            q.Rotate(QuarterTurn);
            MathAssert.Corners(q, (19, 25), (19, 35), (21, 25), (21, 35));

            q.ResetToOrigin();
            // ResetToOrigin undoes the rotation but keeps the move.
            MathAssert.Corners(q, (15, 29), (15, 31), (25, 29), (25, 31));

            q.Rotate(QuarterTurn);
            q.CenterOnVector(new Vector2F(0, 0));
            // A rotation made before CenterOnVector survives the move.
            MathAssert.Corners(q, (-1, -5), (-1, 5), (1, -5), (1, 5));
        }

        [Fact]
        public void Box_KeepsGivenQuadrilateralByReferenceOrBuildsOneFromRectangle()
        {
            var q = new Quadrilateral(0, 0, 10, 2);
            // The Box holds the same instance, so later changes to q show through BoxBase.
            Assert.Same(q, new Box(q, 3).BoxBase);

            Quadrilateral built = new Box(new RectangleF(0, 0, 10, 2), 3).BoxBase;
            // In the built base, y grows upwards: the rectangle's y + height becomes its top.
            MathAssert.Vector(0, 2, built.TopLeft);
            MathAssert.Vector(10, 0, built.BottomRight);
        }
    }

    internal static class MathAssert
    {
        public static void Vector(float x, float y, Vector2F actual)
        {
            // Each component must be within an absolute tolerance of 1e-4.
            Assert.True(System.Math.Abs(actual.X - x) < 1e-4 && System.Math.Abs(actual.Y - y) < 1e-4,
                "Expected (" + x + "," + y + ") but was " + actual);
        }

        /// <summary>Checks the four corners as a set, ignoring which slot holds which.</summary>
        public static void Corners(Quadrilateral q, params (double X, double Y)[] expected)
        {
            // Rounding to three decimals absorbs float error such as 3.9999998 after a rotation,
            // and sorting removes the slot order.
            var actual = new[] { q.TopLeft, q.TopRight, q.BottomLeft, q.BottomRight }
                .Select(v => (X: System.Math.Round(v.X, 3), Y: System.Math.Round(v.Y, 3)))
                .OrderBy(p => p.X).ThenBy(p => p.Y);

            Assert.Equal(expected.OrderBy(p => p.X).ThenBy(p => p.Y), actual);
        }
    }
}
