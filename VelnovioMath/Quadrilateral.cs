using System.Drawing;
using System.Drawing.Drawing2D;

namespace Velnovio.Math
{
    /// <summary>
    /// Corners are reordered on construction so the Top pair has the larger Y and the Right pair
    /// the larger X. Width, Height, IsRectangle and the saved points are set only by the
    /// constructors, not by corner setters or Rotate; CenterOnVector moves the saved points.
    /// </summary>
    public class Quadrilateral
    {
        #region Properties & Private Variables

        private Vector2F _topLeft;
        private Vector2F _topRight;
        private Vector2F _bottomLeft;
        private Vector2F _bottomRight;

        public Vector2F TopLeft
        {
            get { return _topLeft; }
            set { _topLeft = value; }
        }

        public Vector2F TopRight
        {
            get { return _topRight; }
            set { _topRight = value; }
        }

        public Vector2F BottomLeft
        {
            get { return _bottomLeft; }
            set { _bottomLeft = value; }
        }

        public Vector2F BottomRight
        {
            get { return _bottomRight; }
            set { _bottomRight = value; }
        }

        /// <summary>
        /// Taken as the point where the two diagonals cross; if they are parallel or do not meet
        /// within both segments, (0,0) is returned.
        /// </summary>
        public Vector2F Center
        {
            get
            {
                Vector2F intersectVector;
                LinesIntersect(_topLeft, _bottomRight, _topRight, _bottomLeft, out intersectVector);

                return intersectVector;
            }
        }

        public float Width
        {
            get { return _width; }
        }

        public float Height
        {
            get { return _height; }
        }

        public bool IsRectangle
        {
            get { return _isRectangle; }
        }

        /// <summary>
        /// Assigned by Rotate but never read.
        /// </summary>
        private float _rotatedAngle = 0;
        private PointF[] _originalPoints = new PointF[4];
        private float _width = 0;
        private float _height = 0;
        private bool _isRectangle = false;

        #endregion

        #region Constructors

        public Quadrilateral(Vector2F topLeft, Vector2F topRight,
            Vector2F bottomLeft, Vector2F bottomRight)
        {
            _topLeft = topLeft;
            _topRight = topRight;
            _bottomLeft = bottomLeft;
            _bottomRight = bottomRight;

            OrientateVectors();

            // True only when the sides are exactly vertical and horizontal after reordering; float
            // comparisons are exact.
            if (_topLeft.X == _bottomLeft.X && _topRight.X == _bottomRight.X &&
                _topLeft.Y == _topRight.Y && _bottomLeft.Y == _bottomRight.Y)
                _isRectangle = true;
        }

        public Quadrilateral(RectangleF rectangle)
        {
            _topLeft = new Vector2F(rectangle.Left, rectangle.Top);
            _topRight = new Vector2F(rectangle.Right, rectangle.Top);
            _bottomLeft = new Vector2F(rectangle.Left, rectangle.Bottom);
            _bottomRight = new Vector2F(rectangle.Right, rectangle.Bottom);

            OrientateVectors();

            _isRectangle = true;
        }

        public Quadrilateral(float x, float y, float width, float height)
            : this(new RectangleF(x, y, width, height))
        {
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Rotates the quadrilateral a specific amount of radians
        /// </summary>
        /// <param name="angle">Angle in radians</param>
        public void Rotate(float angle)
        {
            _rotatedAngle = angle;

            PointF[] points = new PointF[] { 
                new PointF(_topLeft.X, _topLeft.Y), 
                new PointF(_topRight.X, _topRight.Y), 
                new PointF(_bottomRight.X, _bottomRight.Y), 
                new PointF(_bottomLeft.X, _bottomLeft.Y) };

            // Read before any corner changes, since Center is computed from the corners.
            PointF center = new PointF(this.Center.X, this.Center.Y);

            using (Matrix matrix = new Matrix())
            {
                // Matrix.RotateAt takes degrees, while angle is in radians.
                matrix.RotateAt((float)(angle * 180.0 / System.Math.PI), center);
                matrix.TransformPoints(points);
            }

            // The array order is TopLeft, TopRight, BottomRight, BottomLeft, matching the
            // saved-points layout.
            _topLeft = new Vector2F(points[0].X, points[0].Y);
            _topRight = new Vector2F(points[1].X, points[1].Y);
            _bottomRight = new Vector2F(points[2].X, points[2].Y);
            _bottomLeft = new Vector2F(points[3].X, points[3].Y);
        }

        /// <summary>
        /// Rotates the quadrilateral a specific amount (vector) in radians
        /// </summary>
        public void Rotate(Vector2F vector)
        {
            float angle = Vector2F.VectorToAngle(vector);
            ResetToOrigin();
            this.Rotate(angle);
        }

        /// <summary>
        /// Centers the quadrilateral on a specific vector while keeping the rotation
        /// </summary>
        /// <param name="center">Vector to center on</param>
        public void CenterOnVector(Vector2F center)
        {
            Vector2F delta = this.Center;

            _topLeft = center + (_topLeft - delta);
            _topRight = center + (_topRight - delta);
            _bottomRight = center + (_bottomRight - delta);
            _bottomLeft = center + (_bottomLeft - delta);

            // The saved unrotated points move by the same offset, so ResetToOrigin still undoes
            // only the rotation.
            for (int i = 0; i < _originalPoints.Length; i++)
                _originalPoints[i] = new PointF(center.X + (_originalPoints[i].X - delta.X), center.Y + (_originalPoints[i].Y - delta.Y));
        }

        /// <summary>
        /// Resets the quadrilateral from the last rotate or center operation
        /// </summary>
        public void ResetToOrigin()
        {
            _topLeft = new Vector2F(_originalPoints[0].X, _originalPoints[0].Y);
            _topRight = new Vector2F(_originalPoints[1].X, _originalPoints[1].Y);
            _bottomRight = new Vector2F(_originalPoints[2].X, _originalPoints[2].Y);
            _bottomLeft = new Vector2F(_originalPoints[3].X, _originalPoints[3].Y);
        }

        /// <summary>
        /// Determines if rectangle is entirely inside this quadrilateral
        /// </summary>
        /// <param name="rect">Rectangle to test</param>
        /// <returns>True if rectangle is entirely inside</returns>
        public bool Contains(RectangleF rect)
        {
            Quadrilateral q = new Quadrilateral(rect);
            return Contains(q);
        }

        /// <summary>
        /// Determines if rectangle intersects with this quadrilateral
        /// </summary>
        /// <param name="rect">Rectangle to test</param>
        /// <returns>True when they intersect</returns>
        public bool IntersectsWith(RectangleF rect)
        {
            Quadrilateral q = new Quadrilateral(rect);
            return IntersectsWith(q);
        }

        /// <summary>
        /// Determines if quadrilateral is entirely inside quadrilateral
        /// </summary>
        /// <param name="quadrilateral">Quadrilateral to test</param>
        /// <returns>True if quadrilateral entirely inside</returns>
        public bool Contains(Quadrilateral quadrilateral)
        {
            if (quadrilateral.TopLeft.X >= this.TopLeft.X &&
                quadrilateral.TopLeft.Y <= this.TopLeft.Y &&
                quadrilateral.TopRight.X <= this.TopRight.X &&
                quadrilateral.TopRight.Y <= this.TopRight.Y &&
                quadrilateral.BottomLeft.X >= this.BottomLeft.X &&
                quadrilateral.BottomLeft.Y >= this.BottomLeft.Y &&
                quadrilateral.BottomRight.X <= this.BottomRight.X &&
                quadrilateral.BottomRight.Y >= this.BottomRight.Y)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Determines if quadrilateral intersects with quadrilateral
        /// </summary>
        /// <param name="quadrilateral">Quadrilateral to test</param>
        /// <returns>True when they intersect</returns>
        public bool IntersectsWith(Quadrilateral quadrilateral)
        {
            if (CheckLineIntersect(quadrilateral.TopLeft, quadrilateral.TopRight) ||
                    CheckLineIntersect(quadrilateral.TopLeft, quadrilateral.BottomLeft) ||
                    CheckLineIntersect(quadrilateral.BottomLeft, quadrilateral.BottomRight) ||
                    CheckLineIntersect(quadrilateral.TopRight, quadrilateral.BottomRight) ||
                    // One shape wholly inside the other crosses no edge.
                    Contains(quadrilateral) || quadrilateral.Contains(this))
                return true;

            return false;
        }

        /// <summary>
        /// Gets the area of this quadrilateral
        /// </summary>
        /// <returns>Area of this quadrilateral</returns>
        public float GetArea()
        {
            int i, j;
            float area = 0;

            Vector2F[] points = new Vector2F[]{
                this.TopLeft,
                this.TopRight,
                this.BottomRight,
                this.BottomLeft
            };

            for (i = 0; i < points.Length; i++)
            {
                // Wraps the last corner back to the first so the closing edge is included.
                j = (i + 1) % points.Length;

                area += points[i].X * points[j].Y;
                area -= points[i].Y * points[j].X;
            }

            area /= 2;
            return (area < 0 ? -area : area);
        }

        /// <summary>
        /// Makes topLeft always the uppermost/leftmost point, bottomLeft lowermost/leftmost
        /// topRight uppermost/rightmost point, bottomRight lowermost/rightmost point
        /// </summary>
        private void OrientateVectors()
        {
            Vector2F temp;

            if (_topLeft.Y < _bottomLeft.Y)
            {
                temp = _bottomLeft;
                _bottomLeft = _topLeft;
                _topLeft = temp;
            }

            if (_topRight.Y < _bottomRight.Y)
            {
                temp = _bottomRight;
                _bottomRight = _topRight;
                _topRight = temp;
            }

            if (_topRight.X < _topLeft.X)
            {
                temp = _topRight;
                _topRight = _topLeft;
                _topLeft = temp;
            }

            if (_bottomRight.X < _bottomLeft.X)
            {
                temp = _bottomRight;
                _bottomRight = _bottomLeft;
                _bottomLeft = temp;
            }

            float topWidth = _topRight.X - _topLeft.X;
            float bottomWidth = _bottomRight.X - _bottomLeft.X;

            // Height is top minus bottom, positive because Top holds the larger Y after the swaps.
            _width = System.Math.Max(topWidth, bottomWidth);

            var leftHeight = _topLeft.Y - _bottomLeft.Y;
            var rightHeight = _topRight.Y - _bottomRight.Y;

            _height = System.Math.Max(leftHeight, rightHeight);

            SaveOriginalPoints();
        }

        /// <summary>
        /// Saves the original orientation of this quadrilateral in point form
        /// </summary>
        private void SaveOriginalPoints()
        {
            _originalPoints[0] = new PointF(_topLeft.X, _topLeft.Y);
            _originalPoints[1] = new PointF(_topRight.X, _topRight.Y);
            _originalPoints[2] = new PointF(_bottomRight.X, _bottomRight.Y);
            _originalPoints[3] = new PointF(_bottomLeft.X, _bottomLeft.Y);
        }

        /// <summary>
        /// Checks if a line intersects with any edge of this quadrilateral
        /// </summary>
        /// <param name="start1">Start of the line</param>
        /// <param name="end1">End of the line</param>
        /// <returns>True when the line intersects</returns>
        private bool CheckLineIntersect(Vector2F start1, Vector2F end1)
        {
            Vector2F intersectVector;

            if (LinesIntersect(start1, end1, _topLeft, _topRight, out intersectVector) ||
                    LinesIntersect(start1, end1, _topLeft, _bottomLeft, out intersectVector) ||
                    LinesIntersect(start1, end1, _bottomLeft, _bottomRight, out intersectVector) ||
                    LinesIntersect(start1, end1, _topRight, _bottomRight, out intersectVector))
                return true;

            return false;
        }

        /// <summary>
        /// Figure out if two lines meet
        /// </summary>
        /// <param name="start1">Start of the first line</param>
        /// <param name="end1">End of the first line</param>
        /// <param name="start2">Start of the second line</param>
        /// <param name="end2">End of the second line</param>
        /// <param name="intersectVector">Out parameter where the intersect information is returned</param>
        /// <returns>True when the lines intersect</returns>
        private bool LinesIntersect(Vector2F start1, Vector2F end1, Vector2F start2, Vector2F end2, out Vector2F intersectVector)
        {
            float denominator = (end1.X - start1.X) * (end2.Y - start2.Y) -
                            (end1.Y - start1.Y) * (end2.X - start2.X);

            intersectVector = Vector2F.Zero;

            if (denominator == 0.0f)
                return false;

            float numerator1 = (start1.Y - start2.Y) * (end2.X - start2.X) -
                            (start1.X - start2.X) * (end2.Y - start2.Y);
            float position1 = numerator1 / denominator;

            float numerator2 = (start1.Y - start2.Y) * (end1.X - start1.X) -
                            (start1.X - start2.X) * (end1.Y - start1.Y);
            float position2 = numerator2 / denominator;

            if (position1 < 0.0f || position1 > 1.0f ||
                  position2 < 0.0f || position2 > 1.0f)
                return false;

            // The intersection comes from the first segment's parameter position1.
            intersectVector = new Vector2F(start1.X + position1 * (end1.X - start1.X),
                start1.Y + position1 * (end1.Y - start1.Y));

            return true;
        }

        #endregion
    }
}
