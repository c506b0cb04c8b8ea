using System;
using System.Collections.Concurrent;

namespace Velnovio.Server.DataStructures
{
	/// <summary>
	/// Pool of reusable objects, looked up by a case-insensitive name that maps to a type, with
	/// idle instances stacked per type name.
	/// </summary>
	public class ObjectPool<T>
	{
		private ConcurrentDictionary<string, Type> _objectTypeDictionary = new ConcurrentDictionary<string, Type>();
		private ConcurrentDictionary<string, ConcurrentStack<T>> _objectPool = new ConcurrentDictionary<string, ConcurrentStack<T>>();
		
		public int Count { get { return _objectTypeDictionary.Count; } }
		
		public ObjectPool ()
		{
		}
		
		public void AddObjectType(string objectName, Type type)
		{
			// The check uses the name as given while the stored key is lower-cased.
			if(!_objectTypeDictionary.ContainsKey(objectName))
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
			// Objects are stacked by their runtime type name, so several registered names of one
			// type share a stack.
			string typeName = poolObject.GetType().Name;
			ConcurrentStack<T> procStack = new ConcurrentStack<T>();
			
			AddObjectType(objectName, poolObject.GetType());
			
			if(_objectPool.ContainsKey(typeName))
			{
				_objectPool[typeName].Push(poolObject);
			}
			else
			{
				procStack.Push(poolObject);
				_objectPool.AddOrUpdate(typeName, procStack, (key, oldValue) => { return procStack; });
			}
		}
		
		public bool ObjectExists(string objectName)
		{
			return _objectTypeDictionary.ContainsKey(objectName.ToLower());
		}
		
		/// <summary>
		/// Returns default(T) for an unknown name; with an empty stack it builds a new instance,
		/// which needs a public parameterless constructor.
		/// </summary>
		public T GetObjectFromPool(string objectName)
		{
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
							throw new Exception("Could not get a pool object.");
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
