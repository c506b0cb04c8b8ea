/*
 * Defines a 2D ray as an origin plus a direction scaled by t, and derives a heading between two
 * points that is normalized by Manhattan distance.
 */
namespace Velnovio.Math
{
    public class Ray2F
    {
        private Vector2F _origin;
        private Vector2F _direction;

        public Vector2F Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        public Vector2F Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        public Ray2F(Vector2F origin, Vector2F direction)
        {
            _origin = origin;
            _direction = direction;
        }

        public Vector2F GetPoint(float t)
        {
            // For example, origin (1,1), direction (2,0) and t=3 give (7,1).
            return _direction * t + _origin;
        }

        public static Vector2F GetHeading(Vector2F startPosition, Vector2F endPosition)
        {
            Vector2F heading = Vector2F.Zero;

            Vector2F delta = endPosition - startPosition;

            // Start (0,0) and end (3,-1) give manhattan 4 and heading (0.75,-0.25), so |X|+|Y| is
            // 1.
            float manhattan = System.Math.Abs(delta.X) + System.Math.Abs(delta.Y);

            // Zero deltas skip the division, so equal start and end points give (0,0).
            if (delta.X == 0)
                heading.X = 0;
            else
            {
                heading.X = delta.X / manhattan;

                if (System.Math.Sign(delta.X) != System.Math.Sign(heading.X))
                    heading.X = -heading.X;
            }

            if (delta.Y == 0)
                heading.Y = 0;
            else
            {
                heading.Y = delta.Y / manhattan;

                if (System.Math.Sign(delta.Y) != System.Math.Sign(heading.Y))
                    heading.Y = -heading.Y;
            }

            return heading;
        }
    }
}
