namespace Velnovio.Math
{
    /// <summary>
    /// A reference type with settable X and Y, so values shared between objects change together
    /// when mutated.
    /// </summary>
    public class Vector2F
    {
        private float _x;
        private float _y;

        public float X
        {
            get { return _x; }
            set { _x = value; }
        }

        public float Y
        {
            get { return _y; }
            set { _y = value; }
        }

        #region Constructors

        public Vector2F(float x, float y)
        {
            _x = x;
            _y = y;
        }
        
        public Vector2F(Vector2F vector)
        {
            _x = vector.X;
            _y = vector.Y;
        }

        #endregion

        #region Utility Methods
        
        /// <summary>
        /// Returns a new instance on each access, so callers may mutate the result without
        /// affecting other users.
        /// </summary>
        public static Vector2F Zero { get { return new Vector2F(0, 0); } }

        /// <summary>
        /// Converts an angle to a vector
        /// </summary>
        /// <param name="angle">Angle in radians</param>
        /// <returns>Vector2f</returns>
        public static Vector2F AngleToVector(float angle)
        {
            return new Vector2F(
                (float)System.Math.Sin(angle),
                -(float)System.Math.Cos(angle));
        }

        /// <summary>
        /// Converts a vector to an angle
        /// </summary>
        /// <param name="vector">Vector2f</param>
        /// <returns>Angle in radians</returns>
        public static float VectorToAngle(Vector2F vector)
        {
            // Inverse of AngleToVector: (0,-1) gives 0 and (1,0) gives pi/2. The result lies in
            // -pi..pi and does not depend on vector length.
            return (float)System.Math.Atan2(vector.X, -vector.Y);
        }

        /// <summary>
        /// Gets the cross product of two vectors
        /// </summary>
        /// <param name="v1">Vector 1</param>
        /// <param name="v2">Vector 2</param>
        /// <returns>Cross product</returns>
        public static float CrossProduct(Vector2F v1, Vector2F v2)
        {
            return ((v1.X*v2.Y) - (v1.Y*v2.X));
        }

        #endregion

        #region Mathematical Functions

        /// <summary>
        /// Adds two vectors
        /// </summary>
        /// <param name="v1">First Vector</param>
        /// <param name="v2">Second Vector</param>
        /// <returns>Addition</returns>
        public static Vector2F Add(Vector2F v1, Vector2F v2)
        {
            return new Vector2F(v1.X + v2.X, v1.Y + v2.Y);
        }

        /// <summary>
        /// Subtracts two vectors
        /// </summary>
        /// <param name="v1">First Vector</param>
        /// <param name="v2">Second Vector</param>
        /// <returns>Subtraction</returns>
        public static Vector2F Subtract(Vector2F v1, Vector2F v2)
        {
            return new Vector2F(v1.X - v2.X, v1.Y - v2.Y);
        }

        /// <summary>
        /// Multiplies two vectors
        /// </summary>
        /// <param name="v1">First Vector</param>
        /// <param name="v2">Second Vector</param>
        /// <returns>Multiplication</returns>
        public static Vector2F Multiply(Vector2F v1, Vector2F v2)
        {
            return new Vector2F(v1.X * v2.X, v1.Y * v2.Y);
        }

        /// <summary>
        /// Multiplies a vector with a number
        /// </summary>
        /// <param name="v1">First Vector</param>
        /// <param name="f">Multiplicator</param>
        /// <returns>Vector</returns>
        public static Vector2F Multiply(Vector2F v1, float f)
        {
            return new Vector2F(v1.X * f, v1.Y * f);
        }

        /// <summary>
        /// Divides two vectors
        /// </summary>
        /// <param name="v1">Vector1</param>
        /// <param name="v2">Vector2</param>
        /// <returns>Vector</returns>
        public static Vector2F Divide(Vector2F v1, Vector2F v2)
        {
            float x = 0;
            float y = 0;

            if (v2.X != 0)
                x = v1.X/v2.X;

            if (v2.Y != 0)
                y = v1.Y/v2.Y;

            return new Vector2F(x, y);
        }

        /// <summary>
        /// Divides a vector by a number
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="f">Number</param>
        /// <returns>Vector</returns>
        public static Vector2F Divide(Vector2F v1, float f)
        {
            return new Vector2F(v1.X / f, v1.Y / f);
        }

        /// <summary>
        /// Adds to Vectors
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="v2">Vector</param>
        /// <returns>Vector</returns>
        public static Vector2F operator +(Vector2F v1, Vector2F v2)
        {
            return Vector2F.Add(v1, v2);
        }

        /// <summary>
        /// Subtracts two vectors
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="v2">Vector</param>
        /// <returns>Vector</returns>
        public static Vector2F operator -(Vector2F v1, Vector2F v2)
        {
            return Vector2F.Subtract(v1, v2);
        }

        /// <summary>
        /// Multiplies a vector with a number
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="f">Number</param>
        /// <returns>Vector</returns>
        public static Vector2F operator *(Vector2F v1, float f)
        {
            return Vector2F.Multiply(v1, f);
        }

        /// <summary>
        /// Multiplies two vectors
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="v2">Vector</param>
        /// <returns>Vector</returns>
        public static Vector2F operator *(Vector2F v1, Vector2F v2)
        {
            return Vector2F.Multiply(v1, v2);
        }

        /// <summary>
        /// Divides a vector by a number
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="f">Number</param>
        /// <returns>Vector</returns>
        public static Vector2F operator /(Vector2F v1, float f)
        {
            return Vector2F.Divide(v1, f);
        }

        /// <summary>
        /// Divides two vectors
        /// </summary>
        /// <param name="v1">Vector</param>
        /// <param name="v2">Vector</param>
        /// <returns>Vector</returns>
        public static Vector2F operator /(Vector2F v1, Vector2F v2)
        {
            return Vector2F.Divide(v1, v2);
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return "(" + _x + "," + _y + ")";
        }

        #endregion
    }
}
