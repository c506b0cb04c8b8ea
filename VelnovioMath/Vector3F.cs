namespace Velnovio.Math
{
    /// <summary>
    /// A reference type with settable X, Y and Z, like Vector2F, so values shared between objects
    /// change together when mutated.
    /// </summary>
    public class Vector3F
    {
        private float _x;
        private float _y;
        private float _z;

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

        public float Z
        {
            get { return _z; }
            set { _z = value; }
        }

        #region Constructors

        public Vector3F(float x, float y, float z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        #endregion
    }
}
