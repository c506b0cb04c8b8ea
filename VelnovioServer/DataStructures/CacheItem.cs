/*
 * Pairs any object with a timestamp supplied by the caller, and both can still be replaced through
 * their properties after construction.
 */
using System;

namespace Velnovio.Server.DataStructures {
	public class CacheItem {
		private DateTime _initializeTime;
		public DateTime InitializeTime {
			get { return _initializeTime; }
			set { _initializeTime = value; }
		}

		public object CacheData {
			get { return _cacheData; }
			set { _cacheData = value; }
		}
		private object _cacheData = null;

		/// <summary>
		/// Neither argument is checked, so a null cacheData is stored as it is.
		/// </summary>
		public CacheItem(DateTime initTime, object cacheData) {
			_initializeTime = initTime;

			_cacheData = cacheData;
		}
	}
}
