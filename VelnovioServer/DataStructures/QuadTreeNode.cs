using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Velnovio.Math;

namespace Velnovio.Server.DataStructures {
	public class QuadTreeNode {
		internal class StateObjectRetain {
			private int _componentIndex;
			public string Key {
				get { return _key; }
			}
			private string _key;
			public StateObject StateObject {
				get { return _stateObject; }
			}
			private StateObject _stateObject;

			public bool IsComponent {
				get { return _isComponent; }
			}
			private bool _isComponent = false;

			public float CurrentX {
				get {
					if (_isComponent)
						return _stateObject.Components[_componentIndex].Center.X;
					else
						return _stateObject.CurrentPosition.X;
				}
				// Setting a position on a component entry is ignored, because a component's center
				// belongs to the component and not to this wrapper.
				set {
					if (!_isComponent)
						_stateObject.CurrentPosition.X = value;
				}
			}

			public float CurrentY {
				get {
					if (_isComponent)
						return _stateObject.Components[_componentIndex].Center.Y;
					else
						return _stateObject.CurrentPosition.Y;
				}
				set {
					if (!_isComponent)
						_stateObject.CurrentPosition.Y = value;
				}
			}

			/// <summary>
			/// A componentIndex of -1 or less tracks the whole object; 0 or more tracks that
			/// component's center and adds " index" to the key, so each part of one object gets its
			/// own distinct key, for example "ship 2".
			/// </summary>
			internal StateObjectRetain(StateObject stateObject, int componentIndex = -1) {
				_componentIndex = componentIndex;
				_key = stateObject.Key;

				if (_componentIndex > -1) {
					_key += " " + _componentIndex.ToString();
					_isComponent = true;
				}

				_stateObject = stateObject;
			}
		}

		// used for creating Max number of Game Objects per node
		private const int MaxItems = 10;

		private int _depth;
		internal int Depth {
			get { return _depth; }
		}

		/// <summary>
		/// Returns the deepest depth reached anywhere in this subtree, counting this node's own
		/// depth.
		/// </summary>
		internal int HowDeep {
			get {
				int ret = 0;

				foreach (QuadTreeNode subNode in _subNodes) {
					if (subNode.HowDeep > ret)
						ret = subNode.HowDeep;
				}

				if (_depth > ret)
					ret = _depth;

				return ret;
			}
		}

		private float _minNodeWidth = 10;
		private float _minNodeHeight = 10;

		private RectangleF _boundaries;
		internal RectangleF Boundaries {
			get { return _boundaries; }
		}

		private Dictionary<string, StateObjectRetain> _gameObjects = new Dictionary<string, StateObjectRetain>();
		private object _gameObjectSync = new object();

		private List<QuadTreeNode> _subNodes = new List<QuadTreeNode>(4);
		private object _subNodesSync = new object();

		internal int Count {
			get {
				int ret = 0;

				lock (_subNodesSync) {
					foreach (QuadTreeNode subNode in _subNodes) {
						ret += subNode.Count;
					}
				}

				ret += _gameObjects.Count;

				return ret;
			}
		}
		/// <summary>
		/// Builds a fresh flat copy of every entry in this subtree. Add throws if two entries share
		/// a key.
		/// </summary>
		internal Dictionary<string, StateObjectRetain> GameObjects {
			get {
				Dictionary<string, StateObjectRetain> ret =
					new Dictionary<string, StateObjectRetain>();

				lock (_subNodesSync) {
					foreach (QuadTreeNode subNode in _subNodes) {
						foreach (StateObjectRetain x in subNode.GameObjects.Values) {
							ret.Add(x.Key, x);
						}
					}
				}

				foreach (StateObjectRetain x in _gameObjects.Values) {
					ret.Add(x.Key, x);
				}

				return ret;
			}
		}

		internal QuadTreeNode(RectangleF boundaries, int depth, 
			float minNodeWidth = 10, float minNodeHeight = 10) 
		{
			_boundaries = boundaries;
			_depth = depth;
			_minNodeHeight = minNodeHeight;
			_minNodeWidth = minNodeWidth;
		}

		internal void Insert(StateObject item) {
			if (item.Components.Count > 0) {
				for (int i = 0; i < item.Components.Count; i++) {
					Insert(new StateObjectRetain(item, i));
				}
			} else {
				Insert(new StateObjectRetain(item));
			}
		}

		/// <summary>
		/// The point must lie inside this node, or an exception is thrown. Adding an entry whose
		/// key is already present throws from Dictionary.Add.
		/// </summary>
		internal void Insert(StateObjectRetain item) {
			if (!_boundaries.Contains(item.CurrentX, item.CurrentY))
				throw new Exception("GameObject cannot be contained in this node.");

			List<StateObjectRetain> addToNewNode = new List<StateObjectRetain>();


			/*
			 * If there's still room in the current node cell, 
			 * add the item and return.  Otherwise, split the node,
			 * create child node objects and propagate down.
			 */
			if (_subNodes.Count > 0) { // an internal node
				if (!AddItemToChildNode(item)) {
					lock (_gameObjectSync) {
						_gameObjects.Add(item.Key, item);
					}

				}
			} else { // it's a leaf node with no children id
				// A full leaf tries to split and then pushes every held entry, plus the new one,
				// down into the children; entries no child contains stay here. If the node is
				// already at its minimum size, CreateChildNodes adds no children, so all eleven or
				// more entries stay in this node.
				if (_gameObjects.Count >= MaxItems) {
					CreateChildNodes();

					if (!AddItemToChildNode(item))
						addToNewNode.Add(item);

					lock (_gameObjectSync) {
						foreach (StateObjectRetain go in _gameObjects.Values) {
							bool addNewLeaf = AddItemToChildNode(go);

							if (!addNewLeaf) {
								addToNewNode.Add(go);
							}
						}

						// The dictionary is rebuilt after the loop because it cannot be changed
						// while it is being enumerated.
						_gameObjects.Clear();

						foreach (StateObjectRetain go in addToNewNode) {
							_gameObjects.Add(go.Key, go);
						}
					}
				} else {
					lock (_gameObjectSync) {
						_gameObjects.Add(item.Key, item);
					}
				}
			}

			// A split can leave fewer than MaxItems in total, so the children may be folded
			// straight back in.
			CheckRemoveChildNodes();
		}

		internal void Delete(StateObject item) {
			if (item.Components.Count > 0) {
				for (int i = 0; i < item.Components.Count; i++) {
					Delete(new StateObjectRetain(item, i));
				}
			} else {
				Delete(new StateObjectRetain(item));
			}
		}
		internal void Delete(StateObjectRetain item) {
			if (_gameObjects.ContainsKey(item.Key)) {
				lock (_gameObjectSync) {
					_gameObjects.Remove(item.Key);
				}
			} else {
				lock (_subNodesSync) {
					foreach (QuadTreeNode subnode in _subNodes) {
						// Entries were filed by their old position, a component by its own center,
						// so the search follows that.
						if (item.IsComponent ? subnode.Boundaries.Contains(item.CurrentX, item.CurrentY) : subnode.Boundaries.Contains(item.StateObject.OldPosition.X, item.StateObject.OldPosition.Y)) {
							subnode.Delete(item);
						}
					}
				}
			}

			CheckRemoveChildNodes();
		}

		internal bool Move(StateObject item) {
			bool removeObject = true;

			// Returns false when the object has left this node, so the caller can place it again.
			// A leaf must already hold the object's key, otherwise the indexer throws.
			if (_boundaries.Contains(item.OldPosition.X, item.OldPosition.Y)) {
				if (_subNodes.Count > 0) {
					lock (_subNodesSync) {
						foreach (QuadTreeNode subNode in _subNodes) {
							if (subNode.Boundaries.Contains(item.OldPosition.X, item.OldPosition.Y)) {
								removeObject = subNode.Move(item);
								break; // we've removed from the old location
							}
						}

						// The object has left its child's area; if it is still inside this node,
						// it is put into whichever child now contains it.
						if (!removeObject) { // post removal
							if (_boundaries.Contains(item.CurrentPosition.X, item.CurrentPosition.Y)) {
								foreach (QuadTreeNode subNode in _subNodes) {
									if (subNode.Boundaries.Contains(item.CurrentPosition.X, item.CurrentPosition.Y)) {
										StateObjectRetain newGo = new StateObjectRetain(item);

										subNode.Insert(newGo);
										removeObject = true;
									}
								}
							}
						}
					}
				} else { // leaf node
					lock (_gameObjectSync) {
						StateObjectRetain temp = _gameObjects[item.Key];

						if (_boundaries.Contains(item.CurrentPosition.X, item.CurrentPosition.Y)) {
							_gameObjects[item.Key] = new StateObjectRetain(item);

							removeObject = true;
						} else {
							_gameObjects.Remove(item.Key);

							removeObject = false;
						}
					}
				}
			}

			CheckRemoveChildNodes();

			// OldPosition is updated at every level of the recursion, so later lookups follow the
			// new location.
			item.OldPosition =
					new Vector3F(
						item.CurrentPosition.X,
						item.CurrentPosition.Y,
						item.CurrentPosition.Z);


			return removeObject;
		}

		/// <summary>
		/// it does not matter that the number of objects in each subnode is different since
		/// it is not assumed that we will always have good density of game objects.  In
		/// instances where we don't we recursively go down tree and pull out all game
		/// objects we can.
		/// </summary>
		internal List<StateObject> Query(RectangleF areaOfInterest) {
			List<StateObject> ret = new List<StateObject>();
			RectangleF pRect;

			#region STEP 1: gather all GameObjects held by this node
			lock (_gameObjectSync) {
				foreach (StateObjectRetain g in _gameObjects.Values) {
					// Each object is tested as a 10 by 10 square anchored at its position, so a
					// point just outside the area can still match.
					pRect = new RectangleF(g.CurrentX, g.CurrentY, 10, 10);

					if (areaOfInterest.IntersectsWith(pRect)) {
						ret.Add(g.StateObject);
					}
				}
			}
			#endregion STEP 1

			#region STEP 2: grab all GameObjects from relevant child nodes
			lock (_subNodesSync) {
				foreach (QuadTreeNode subnode in _subNodes) {
					// An empty child is skipped, which avoids searching a subtree that holds
					// nothing.
					if (subnode.Count == 0) continue;

					// Boundaries completely contained within areaOfInterest
					// we can drop rest of stream since there can be 
					// no collisions
					if (subnode.Boundaries.Contains(areaOfInterest)) {
						ret.AddRange(subnode.Query(areaOfInterest));

						break;
					} else {
						// takes care of if the current node (areaOfInterest) is smaller than
						// subnode boundaries, but shares a similar area
						/*
						 *  _______________
						 * |        |      |
						 * |  subnode      |
						 * |  ###1  |      |
						 * |________|      |
						 * |    ####|      |
						 * | area 2|      |
						 * |_______________|
						 * 
						 *  
						 * 
						 */
						if (areaOfInterest.Contains(subnode.Boundaries)) {
							foreach (StateObjectRetain g in subnode.GameObjects.Values) {
								// Several components of one object can land in this subtree, so
								// the object is added only once.
								if (!ret.Contains(g.StateObject))
									ret.Add(g.StateObject);
							}

							continue;
						}

						if (subnode.Boundaries.IntersectsWith(areaOfInterest)) {
							// this represents the _subNode##1
							ret.AddRange(subnode.Query(areaOfInterest));
						}
					}
				}
			}
			#endregion STEP 2

			return ret;
		}

		/// <summary>
		/// Returns true if any child contains the point. RectangleF.Contains treats the right and
		/// bottom edges as outside, so one point matches at most one child.
		/// </summary>
		private bool AddItemToChildNode(StateObjectRetain item) {
			bool placed = false;

			lock (_subNodesSync) {
				foreach (QuadTreeNode subnode in _subNodes) {
					if (subnode.Boundaries.Contains(item.CurrentX, item.CurrentY)) {
						subnode.Insert(item);
						placed = true;
					}
				}
			}

			return placed;
		}

		/// <summary>
		/// When the subtree holds fewer than MaxItems, all its entries are gathered into this node
		/// and the children are dropped.
		/// </summary>
		private void CheckRemoveChildNodes() {
			// if we need to remove the child nodes since the
			// child nodes no longer has a need to exist
			// this happens when we've removed enough objects such
			// that the number is less than the MaxItems
			if (Count < MaxItems && _subNodes.Count > 0) {
				lock (_gameObjectSync) {
					_gameObjects = GameObjects;
				}
				lock (_subNodesSync) {
					_subNodes.Clear();
				}
			}
		}

		private void CreateChildNodes() {
			// preventive check prior to creating new child nodes.  we do
			// not want boundaries smaller than a game object
			if (_boundaries.Height * _boundaries.Width <= _minNodeHeight * _minNodeWidth)
				return;

			// safety check
			if (_subNodes.Count > 0)
				return;

			// The four children are quadrants of half width and half height; with origin (0,0) and
			// size 100 by 100, they sit at (0,0), (0,50), (50,0) and (50,50).
			float subWidth = _boundaries.Width / 2;
			float subHeight = _boundaries.Height / 2;

			// normal
			lock (_subNodesSync) {
				_subNodes.Add(
					new QuadTreeNode(
						new RectangleF(_boundaries.Location, new SizeF(subWidth, subHeight)),
						_depth + 1,
						_minNodeWidth,
						_minNodeHeight)
					);

				// x subtracted
				_subNodes.Add(
					new QuadTreeNode(
						new RectangleF(new PointF(_boundaries.Left, _boundaries.Top + subHeight), new SizeF(subWidth, subHeight)),
						_depth + 1,
						_minNodeWidth,
						_minNodeHeight)
					);

				// y subtracted
				_subNodes.Add(
					new QuadTreeNode(
						new RectangleF(new PointF(_boundaries.Left + subWidth, _boundaries.Top), new SizeF(subWidth, subHeight)),
						_depth + 1,
						_minNodeWidth,
						_minNodeHeight)
					);

				// x & y subtracted
				_subNodes.Add(
					new QuadTreeNode(
						new RectangleF(new PointF(_boundaries.Left + subWidth, _boundaries.Top + subHeight), new SizeF(subWidth, subHeight)),
						_depth + 1,
						_minNodeWidth,
						_minNodeHeight)
					);
			}
		}
	}
}
