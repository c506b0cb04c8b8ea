/*
 * Keeps reusable instances of T in stacks grouped by runtime type, reached through
 * case-insensitive names that each map to a Type. Returning an object also registers its name, and
 * taking one looks up the name, pops from that type's stack, or else builds a new instance through
 * the type's parameterless constructor. Both maps are concurrent collections, so threads may
 * return and take objects at once.
 */
using System;
using System.Collections.Concurrent;

namespace Velnovio.Server.DataStructures
{
	public class ObjectPool<T>
	{
		private ConcurrentDictionary<string, Type> _objectTypeDictionary = new ConcurrentDictionary<string, Type>();
		private ConcurrentDictionary<string, ConcurrentStack<T>> _objectPool = new ConcurrentDictionary<string, ConcurrentStack<T>>();
		
		/// <summary>
		/// Counts registered names, not pooled objects.
		/// </summary>
		public int Count { get { return _objectTypeDictionary.Count; } }
		
		public ObjectPool ()
		{
		}
		
		public void AddObjectType(string objectName, Type type)
		{
			// Names are stored lowercased, and a name already present keeps the Type it was first
			// given.
			if(!_objectTypeDictionary.ContainsKey(objectName.ToLower()))
			{
				_objectTypeDictionary.AddOrUpdate(objectName.ToLower(), type, (key, oldValue) => { return type; });
			}
		}
		
		public void Clear()
		{
			_objectTypeDictionary.Clear();
			
			_objectPool.Clear();
		}
		
		public void AddObjectToPool(T poolObject, string objectName)
		{
			// Stacks are keyed by the runtime type's Name, not by objectName, so several names
			// mapped to one type share a stack.
			string typeName = poolObject.GetType().Name;
			ConcurrentStack<T> procStack = new ConcurrentStack<T>();
			
			AddObjectType(objectName, poolObject.GetType());
			
			if(_objectPool.ContainsKey(typeName))
			{
				_objectPool[typeName].Push(poolObject);
			}
			else
			{
				// GetOrAdd pushes onto the stack another thread may have added first.
				_objectPool.GetOrAdd(typeName, procStack).Push(poolObject);
			}
		}
		
		public bool ObjectExists(string objectName)
		{
			return _objectTypeDictionary.ContainsKey(objectName.ToLower());
		}
		
		public T GetObjectFromPool(string objectName)
		{
			// An unregistered name leaves this as default(T), which is null for reference types.
			T poolObj = default(T);
			
			if(_objectTypeDictionary.ContainsKey(objectName.ToLower()))
			{
				Type type = _objectTypeDictionary[objectName.ToLower()];
				
				if(_objectPool.ContainsKey(type.Name))
				{
					if(_objectPool[type.Name].Count > 0)
					{
						if(!_objectPool[type.Name].TryPop(out poolObj))
						{
							// Another thread took the last one.
							poolObj = (T)Activator.CreateInstance(type);
						}
					}
					else
					{
						poolObj = (T)Activator.CreateInstance(type);
					}
				}
				else
				{
					poolObj = (T)Activator.CreateInstance(type);
				}
			}
			
			return poolObj;
		}
	}
}
