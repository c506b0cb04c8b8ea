using System.Collections.Generic;
using System.Linq;
using Velnovio.Math;

namespace Velnovio.Server.DataStructures
{
    /// <summary>
    /// Anything placed in a zone. Id and type together identify it. The quad tree files it by
    /// OldPosition and moves that on to CurrentPosition; a large static object is filed by its
    /// Components instead, the parts that Disect cuts its outline into.
    /// </summary>
    public class StateObject
    {
        #region Fields

        private int _stateObjectId;
        private byte _stateObjectType;
        private short _currentZoneId;
        private Vector3F _currentPosition;
        private Vector3F _oldPosition;
        private Quadrilateral _size2D;
        private bool _isSolid = false;
        private List<Quadrilateral> _components = new List<Quadrilateral>();

        #endregion Fields

        #region Properties

        /// <summary>
        /// Unique per id and type, for example "2:5" for type 2, id 5.
        /// </summary>
        public string Key { get { return _stateObjectType + ":" + _stateObjectId; } }

        public int StateObjectId { get { return _stateObjectId; } }

        public byte StateObjectType { get { return _stateObjectType; } }

        public short CurrentZoneId { get { return _currentZoneId; } set { _currentZoneId = value; } }

        /// <summary>
        /// Setting it leaves OldPosition alone; the quad tree moves OldPosition on.
        /// </summary>
        public Vector3F CurrentPosition { get { return _currentPosition; } set { _currentPosition = value; } }

        public Vector3F OldPosition { get { return _oldPosition; } set { _oldPosition = value; } }

        public Quadrilateral Size2D { get { return _size2D; } set { _size2D = value; } }

        public bool IsSolid { get { return _isSolid; } set { _isSolid = value; } }

        public List<Quadrilateral> Components { get { return _components; } }

        #endregion Properties

        /// <summary>
        /// CurrentPosition and OldPosition start as two separate copies of position.
        /// </summary>
        public StateObject(int stateObjectId, byte stateObjectType, short zoneId, Vector3F position, Quadrilateral size2D)
        {
            _stateObjectId = stateObjectId;
            _stateObjectType = stateObjectType;
            _currentZoneId = zoneId;
            _currentPosition = new Vector3F(position.X, position.Y, position.Z);
            _oldPosition = new Vector3F(position.X, position.Y, position.Z);
            _size2D = size2D;
        }

        /// <summary>
        /// Cuts Size2D's extent into a grid of equal cells no larger than minWidth by minHeight,
        /// one component each. An outline that fits in one cell keeps no components.
        /// </summary>
        public void Disect(float minWidth, float minHeight)
        {
            _components.Clear();

            float[] xs = { _size2D.TopLeft.X, _size2D.TopRight.X, _size2D.BottomLeft.X, _size2D.BottomRight.X };
            float[] ys = { _size2D.TopLeft.Y, _size2D.TopRight.Y, _size2D.BottomLeft.Y, _size2D.BottomRight.Y };
            float left = xs.Min();
            float right = xs.Max();
            float bottom = ys.Min();
            float top = ys.Max();

            int columns = (int)System.Math.Ceiling((right - left) / minWidth);
            int rows = (int)System.Math.Ceiling((top - bottom) / minHeight);
            if (columns <= 1 && rows <= 1) return;

            float cellWidth = (right - left) / columns;
            float cellHeight = (top - bottom) / rows;

            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    _components.Add(new Quadrilateral(left + column * cellWidth, bottom + row * cellHeight, cellWidth, cellHeight));
                }
            }
        }

        /// <summary>
        /// Centres Size2D on CurrentPosition.
        /// </summary>
        public void CenterBoundingQuadrilateral()
        {
            _size2D.CenterOnVector(new Vector2F(_currentPosition.X, _currentPosition.Y));
        }
    }
}
