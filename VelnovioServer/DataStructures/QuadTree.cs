using Velnovio.Math;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections.Concurrent;

namespace Velnovio.Server.DataStructures
{
    /// <summary>
    /// Spatial index for one zone; dynamic entities are also kept in per-type lists so they can be
    /// fetched without a spatial query.
    /// </summary>
    public class QuadTree
    {
        #region Fields

        private QuadTreeNode _root = null;
        private RectangleF _boundaries;
        private float _minNodeHeight = 10f;
        private float _minNodeWidth = 10f;
        ConcurrentDictionary<byte, List<StateDynamicEntity>> _dynamicEntities = new ConcurrentDictionary<byte, List<StateDynamicEntity>>();
        object _sync = new object();

        #endregion Fields

        #region Properties

        public int Count { get { return _root.Count; } }

        public int HowDeep { get { return _root.HowDeep; } }

        #endregion Properties

        public QuadTree
        (
            RectangleF boundaries
            , float minNodeWidth = 10f
            , float minNodeHeight = 10f)
        {
            _boundaries = boundaries;
            _minNodeHeight = minNodeHeight;
            _minNodeWidth = minNodeWidth;
            _root = new QuadTreeNode(_boundaries, 0, minNodeWidth, minNodeHeight);
        }

        /// <summary>
        /// Adds a Child to the Tree.
        /// </summary>
        /// <param name="item">The State Object to add to the tree</param>
        public void Insert(StateObject item)
        {

            if (item is StateDynamicEntity)
            {
                // Dynamic entities go into the type list as well as the tree and are not split
                // into pieces like static objects. The list is changed under the lock Delete uses.
                lock (_sync) { _dynamicEntities.GetOrAdd(item.StateObjectType, (type) => new List<StateDynamicEntity>()).Add(item as StateDynamicEntity); }
            }
            else
            {
                // A static object's outline is centred on its position and then split to the
                // minimum node size before insertion.
                item.Size2D.CenterOnVector(new Vector2F(item.CurrentPosition.X, item.CurrentPosition.Y));
                item.Disect(_minNodeWidth, _minNodeHeight);
            }

            _root.Insert(item);
        }

        /// <summary>
        /// Querys the node and its children and returns any number of objects that are in an area of interest
        /// </summary>
        /// <param name="areaOfInterest">The area that concerns the query</param>
        /// <returns>Returns any number of objects that are in an area of interest</returns>
        public List<StateObject> Query(RectangleF areaOfInterest)
        {
            return _root.Query(areaOfInterest);
        }

        /// <summary>
        /// Returns a list of all StateObjects held in this QuadTree.
        /// </summary>
        public List<StateObject> QueryAllObjects()
        {
            return _root.Query(_boundaries);
        }

        public List<StateDynamicEntity> GetStateDynamicEntitiesByType(byte stateObjectType)
        {
            List<StateDynamicEntity> dynamicEntities = new List<StateDynamicEntity>();
            if (_dynamicEntities.ContainsKey(stateObjectType))
            {
                dynamicEntities = _dynamicEntities[stateObjectType];
            }

            return dynamicEntities;
        }

        /// <summary>
        /// Used by a dynamic object to determine if a collision has occured
        /// </summary>
        /// <param name="size">The size of the dynamic object</param>
        /// <param name="origin">The starting origin where the dynamic object is currently located</param>
        /// <param name="heading">The direction the dynamic object is currently traveling</param>
        /// <param name="distanceTraveled">The distance the dynamic object has traveled so far</param>
        /// <returns>Returns a collection WorldObjects that the dynamic object is colliding with</returns>
        public List<StateObject> GetCollisionItems
        (
            Quadrilateral size
            , Vector2F origin
            , Vector2F heading
            , float distanceTraveled
        )
        {
            // Sweeps the object's rotated outline along its heading and collects every solid
            // object it touches, each listed once.
            List<StateObject> collisionItems = new List<StateObject>();

            size.ResetToOrigin();
            size.Rotate(heading);

            Ray2F line = new Ray2F(origin, heading);
            float halfHeight = size.Height / 2;
            float subHeight = size.Height;
            // Looks half the object's height past the distance travelled, so the front edge is
            // covered, not only the centre.
            Vector2F check = line.GetPoint(distanceTraveled + halfHeight);

            // Sample points along the path are one object height apart on the major axis.
            List<Vector2F> nodes = BresenhamLine(origin, check, subHeight);

            float[] xs = { size.TopLeft.X, size.TopRight.X, size.BottomLeft.X, size.BottomRight.X };
            float[] ys = { size.TopLeft.Y, size.TopRight.Y, size.BottomLeft.Y, size.BottomRight.Y };

            float minX = GetMin(xs);
            float maxX = GetMax(xs);
            float minY = GetMin(ys);
            float maxY = GetMax(ys);

            float queryWidth = (maxX - minX) * 2;
            float queryHeight = maxY - minY;

            // The outline is moved to each sample point in turn, so on return it sits at the last
            // point, not at origin.
            foreach (Vector2F node in nodes)
            {
                size.CenterOnVector(node);

                RectangleF queryArea = new RectangleF(node.X, node.Y, queryWidth, queryHeight);
                List<StateObject> stateObjects = Query(queryArea);

                if (stateObjects.Count > 0)
                {
                    foreach (StateObject stateObject in stateObjects)
                    {
                        if (stateObject.IsSolid)
                        {
                            if
                            (
                                /** Is this dynamic item intersected by the static object **/
                                stateObject.Size2D.IntersectsWith(size)

                                /** Is this item totally within this static object **/
                                || stateObject.Size2D.Contains(size)

                                /** Is the static object intersected by the dynamic object **/
                                || size.IntersectsWith(stateObject.Size2D)

                                /** Is the static object totally within this dynamic object **/
                                || size.Contains(stateObject.Size2D)
                            )
                            {
                                if (!collisionItems.Contains(stateObject)) collisionItems.Add(stateObject);
                            }
                        }
                    }
                }
            }
            return collisionItems;
        }

        public void Delete(StateObject item)
        {
            if (item is StateDynamicEntity)
            {
                if (_dynamicEntities.ContainsKey(item.StateObjectType))
                {
                    if (_dynamicEntities[item.StateObjectType].Contains(item as StateDynamicEntity))
                    {
                        // Insert adds to the same list under this lock.
                        lock (_sync) { _dynamicEntities[item.StateObjectType].Remove(item as StateDynamicEntity); }
                    }
                }
            }

            _root.Delete(item);
        }

        /// <summary>
        /// Used to tell the tree that a child has moved
        /// </summary>
        public bool Move(StateObject item)
        {
            // An object filed by its components is taken out by them and filed again, cut anew
            // at its new position.
            if (item.Components.Count > 0)
            {
                _root.Delete(item);
                item.OldPosition = new Vector3F(item.CurrentPosition.X, item.CurrentPosition.Y, item.CurrentPosition.Z);
                Insert(item);
                return true;
            }

            // The bounding outline is recentred only after the node tree has handled the move.
            bool hasMorphed = _root.Move(item);
            item.CenterBoundingQuadrilateral();

            return hasMorphed;
        }

        #region Bresenham Line : Please use sparingly, only for use in Collisions

        /// <summary>
        /// Walks from vector1 to vector2 in steps of step along the major axis and steps the minor
        /// axis by step; steep lines swap axes so that x is always the major axis.
        /// </summary>
        private List<Vector2F> BresenhamLine(Vector2F vector1, Vector2F vector2, float step)
        {
            List<Vector2F> nodes = new List<Vector2F>();

            float x1 = vector1.X;
            float y1 = vector1.Y;

            float x2 = vector2.X;
            float y2 = vector2.Y;

            bool steep = (System.Math.Abs(y2 - y1) > System.Math.Abs(x2 - x1));
            if (steep)
            {
                Swap<float>(ref x1, ref y1);
                Swap<float>(ref x2, ref y2);
            }

            // Points are always generated from the smaller major coordinate, so the list may run
            // from vector2 back to vector1.
            if (x1 > x2)
            {
                Swap<float>(ref x1, ref x2);
                Swap<float>(ref y1, ref y2);
            }

            float dx = x2 - x1;
            float dy = System.Math.Abs(y2 - y1);

            float error = 0;

            var ystep = step;
            float y = y1;

            if (y1 < y2) ystep = step;
            else ystep = -step;

            // Steps of step from x1; an end short of a whole step is not sampled, and a
            // zero-length line gives one point.
            for (float x = x1; x <= x2; x += step)
            {
                if (steep) nodes.Add(new Vector2F(y, x));
                else nodes.Add(new Vector2F(x, y));

                error += dy;

                // Doubling the error avoids fractions: the minor axis advances once the
                // accumulated slope reaches half a unit.
                if (2 * error >= dx)
                {
                    y += ystep;
                    error -= dx;
                }
            }

            return nodes;
        }

        #endregion

        #region Helper Functions

        private float GetMin(float[] values)
        {
            // Start values make an empty array return float.MaxValue here and float.MinValue from
            // GetMax.
            float min = float.MaxValue;
            foreach (float value in values)
            {
                min = System.Math.Min(min, value);
            }
            return min;
        }

        private float GetMax(float[] values)
        {
            float max = float.MinValue;
            foreach (float value in values)
            {
                max = System.Math.Max(max, value);
            }
            return max;
        }

        private void Swap<T>(ref T a, ref T b)
        {
            T temp = a;
            a = b;
            b = temp;
        }

        #endregion
    }
}
