/*
 * Keeps every state object in one dictionary keyed by id and type, and files each object into the
 * quad tree of its zone. Trees are registered by name, with a second map from an integer zone id
 * to that name, so a tree must be added before any object whose CurrentZoneId names it. Adds and
 * deletes update the key lists under _stateLock and then call the tree. Dynamic entities also get
 * their keys in a separate set, which GetNextObjectForProcessing walks in turn, keeping its place
 * in _currentIndex. StateDB3D has only an empty constructor.
 */
using Velnovio.Math;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

namespace Velnovio.Server.DataStructures
{
    public class StateDB2D
    {
        #region Private Classes

        /// <summary>
        /// Key made of an object id and type byte; Equals and GetHashCode both use the pair, so a
        /// fresh key built for a lookup finds the stored entry.
        /// </summary>
        private class StateObjectKey : IComparable<StateObjectKey>
        {
            private byte _stateObjectType = 0;
            private int _stateObjectId = 0;

            public byte StateObjectType { get { return _stateObjectType; } set { _stateObjectType = value; } }

            public int StateObjectId { get { return _stateObjectId; } set { _stateObjectId = value; } }

            internal StateObjectKey(int stateObjectId, byte stateObjectType)
            {
                _stateObjectId = stateObjectId;
                _stateObjectType = stateObjectType;
            }

            public override bool Equals(object obj)
            {
                if (obj is StateObjectKey)
                {
                    StateObjectKey other = (StateObjectKey)obj;
                    if (other.StateObjectId == StateObjectId && other.StateObjectType == StateObjectType) return true;
                    else return false;
                }
                else { return false; }
            }

            /// <summary>
            /// Mixes id and type. For example, id 5 and type 2 give 13*7+5 = 96, then 96*7+2 = 674.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 13;
                hash = (hash * 7) + _stateObjectId.GetHashCode();
                hash = (hash * 7) + _stateObjectType.GetHashCode();
                return hash;
            }

            /// <summary>
            /// Orders by type first and then by id. For example, type 1 id 9 sorts before type 2 id
            /// 1 and gives -1.
            /// </summary>
            public int CompareTo(StateObjectKey other)
            {
                if (Equals(other)) return 0;
                else if (StateObjectType > other.StateObjectType) return 1;
                else if (StateObjectType < other.StateObjectType) return -1;
                else if (StateObjectId > other.StateObjectId) return 1;
                else return -1;
            }
        }

        #endregion Private Classes

        #region Fields

        /// <summary>
        /// Trees by name; the next map turns a zone id into one of these names, so lookups by id go
        /// through the name.
        /// </summary>
        private Dictionary<string, QuadTree> _quadTrees = new Dictionary<string, QuadTree>();
        private Dictionary<int, string> _quadTreeIDList = new Dictionary<int, string>();
        private Dictionary<StateObjectKey, StateObject> _stateObjectList = new Dictionary<StateObjectKey, StateObject>();
        private object _stateLock = new object();
        /// <summary>
        /// Used as a set of dynamic entity keys, with each key mapped to itself; its count is
        /// StateDynamicEntityCount.
        /// </summary>
        private ConcurrentDictionary<StateObjectKey, StateObjectKey> _stateDynamicEntityListKeys = new ConcurrentDictionary<StateObjectKey, StateObjectKey>();
        /// <summary>
        /// -1 means no entity has been handed out since the last wrap.
        /// </summary>
        private int _currentIndex = -1;

        short _applicationDomainId = 0;

        #endregion Fields

        #region Properties

        public short ApplicationDomainId { get { return _applicationDomainId; } }

        internal int StateObjectCount { get { return _stateObjectList.Count; } }

        public int StateDynamicEntityCount { get { return _stateDynamicEntityListKeys.Count; } }

        #endregion Properties

        public StateDB2D(short applicationDomainId)
        {
            _applicationDomainId = applicationDomainId;
        }

        /// <summary>
        /// Dictionary.Add throws if the name or the id is already registered.
        /// </summary>
        public QuadTree AddQuadTree(float x, float y, float width, float height, string name, int Id,
            float minNodeWidth = 10f, float minNodeHeight = 10f)
        {
            QuadTree tree = new QuadTree(new RectangleF(x, y, width, height), minNodeWidth, minNodeHeight);
            _quadTrees.Add(name, tree);
            _quadTreeIDList.Add(Id, name);

            return tree;
        }

        internal QuadTree GetTree(string name)
        {
            QuadTree tmpQTree = null;

            if (_quadTrees.ContainsKey(name))
            {
                tmpQTree = _quadTrees[name];
            }

            return tmpQTree;
        }

        /// <summary>
        /// Returns null if the id has no name or the name has no tree.
        /// </summary>
        internal QuadTree GetTree(int treeId)
        {
            QuadTree tmpQTree = null;

            if (_quadTreeIDList.ContainsKey(treeId))
            {
                string treeName = _quadTreeIDList[treeId];
                tmpQTree = GetTree(treeName);
            }

            return tmpQTree;
        }

        /// <summary>
        /// Throws if the zone has no tree or the id and type pair is already listed. Only then is
        /// the object listed and inserted.
        /// </summary>
        public void AddStateObject(StateObject stateObject)
        {
            QuadTree tmpQTree = GetTree(stateObject.CurrentZoneId);
            // A missing tree is refused before the object is listed.
            if (tmpQTree == null)
            {
                throw new StateDataException("Tree does not exist.");
            }

            StateObjectKey itsKey = new StateObjectKey(stateObject.StateObjectId, stateObject.StateObjectType);
            lock (_stateLock)
            {
                if (_stateObjectList.ContainsKey(itsKey))
                {
                    throw new StateDuplicateObjectException("Object already exists!");
                }

                _stateObjectList.Add(itsKey, stateObject);
                // Dynamic entities also go into the round-robin key set.
                if (stateObject is StateDynamicEntity) _stateDynamicEntityListKeys.GetOrAdd(itsKey, itsKey);
            }

            // Done outside _stateLock; the tree does its own locking for dynamic entities.
            tmpQTree.Insert(stateObject);
        }

        /// <summary>
        /// If the pair was not listed, the key sets are left alone, but the object is still deleted
        /// from the tree. Throws if a listed dynamic entity's key was missing from the dynamic key
        /// set.
        /// </summary>
        public void DeleteStateObject(StateObject stateObject)
        {
            StateObjectKey itsKey = new StateObjectKey(stateObject.StateObjectId, stateObject.StateObjectType);
            // Both lists change under the lock, so GetNextObjectForProcessing never sees a key
            // whose object is gone.
            lock (_stateLock)
            {
                if (_stateObjectList.Remove(itsKey))
                {
                    StateObjectKey removedKey;
                    if (stateObject is StateDynamicEntity && !_stateDynamicEntityListKeys.TryRemove(itsKey, out removedKey)) throw new Exception("Could not remove State Object Key in StateDB.");
                }
            }

            // Uses the zone the object names now, so the object is deleted from that zone's tree.
            QuadTree tmpQTree = GetTree(stateObject.CurrentZoneId);
            if (tmpQTree != null)
            {
                tmpQTree.Delete(stateObject);
            }
            else
            {
                throw new StateDataException("Tree does not exist.");
            }
        }

        /// <summary>
        /// On a miss, prints every stored id and type to debug output and returns null.
        /// </summary>
        public StateObject GetStateObject(int Id, byte stateObjectType)
        {
            StateObjectKey itsKey = new StateObjectKey(Id, stateObjectType);
            lock (_stateLock)
            {
                if (_stateObjectList.ContainsKey(itsKey))
                {
                    return _stateObjectList[itsKey];
                }
                else
                {
                    foreach (StateObjectKey key in _stateObjectList.Keys)
                    {
                        Debug.Print(key.StateObjectId.ToString() + " " + key.StateObjectType.ToString());
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Sets the position with Z at 0, then lets the zone tree file it again. An unregistered
        /// zone id throws KeyNotFoundException from the direct indexing. The result is whatever
        /// QuadTree.Move returns: true for an object that has components and was inserted again.
        /// </summary>
        public bool UpdateStateObjectPosition
        (
            int Id
            , byte stateObjectType
            , float xPos
            , float yPos)
        {
            StateObject changedObject = GetStateObject(Id, stateObjectType);
            QuadTree tmpQTree = _quadTrees[_quadTreeIDList[changedObject.CurrentZoneId]];

            Vector3F tmpCenter = new Vector3F(xPos, yPos, 0f);
            changedObject.CurrentPosition = tmpCenter;

            return tmpQTree.Move(changedObject);
        }

        /// <summary>
        /// Returns null rather than an empty list when the tree id is unknown.
        /// </summary>
        public List<StateObject> Query(int treeId, RectangleF areaOfInterest)
        {
            QuadTree tmpQTree = GetTree(treeId);
            if (tmpQTree != null)
            {
                return tmpQTree.Query(areaOfInterest);
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the dynamic entities one after another, starting over after the last one.
        /// </summary>
        /// <returns>Returns the next dynamic entity, otherwise null if there are none</returns>
        public StateDynamicEntity GetNextObjectForProcessing()
        {
            StateDynamicEntity nextObject = null;

            // The snapshot, the index and the lookup are taken under the lock that adds and
            // deletes hold.
            lock (_stateLock)
            {
                // Copy of the keys taken now, so the index is counted against a fixed list.
                List<StateObjectKey> stateObjectKeyList = _stateDynamicEntityListKeys.Values.ToList();

                // Wraps after the last entry. For example, with 3 keys and index 2, 2+1 = 3 is not
                // below 3, so the index resets to -1 and then becomes 0. With no keys it stays -1.
                if (stateObjectKeyList.Count <= _currentIndex + 1)
                {
                    _currentIndex = -1;
                }

                if (stateObjectKeyList.Count > 0) _currentIndex++;

                if (_currentIndex == -1) return null;

                // The key came from the dynamic key set, which is only filled for
                // StateDynamicEntity objects.
                nextObject = (StateDynamicEntity)_stateObjectList[stateObjectKeyList[_currentIndex]];
            }

            return nextObject;
        }

        /// <summary>
        /// Queries the tree's whole boundary rectangle.
        /// </summary>
        public List<StateObject> GetAllStateObjects(int treeId)
        {
            QuadTree tmpQTree = GetTree(treeId);
            return tmpQTree.QueryAllObjects();
        }
    }

    public class StateDB3D
    {
        public StateDB3D()
        {
        }
    }
}
