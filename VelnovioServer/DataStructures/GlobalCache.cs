/*
 * Process-wide singleton cache that maps string keys to CacheItem entries in a
 * ConcurrentDictionary, each entry holding data plus the time it was set. AddValue inserts or
 * overwrites, UpdateValue changes only entries that already exist, and the read methods fall back
 * to null or DateTime.MinValue when a key is absent.
 */
using System;
using System.Collections.Concurrent;

namespace Velnovio.Server.DataStructures
{
    public class GlobalCache
    {
        private ConcurrentDictionary<string, CacheItem> _cacheItems = new ConcurrentDictionary<string, CacheItem>();

        private object _sync = new object();

        private static GlobalCache _instance = new GlobalCache();

        private GlobalCache()
        {
        }

        public static GlobalCache GetCache()
        {
            return _instance;
        }

        public void AddValue(string key, object value)
        {
            CacheItem existing;
            if (_cacheItems.TryGetValue(key, out existing))
            {
                // Overwriting through AddValue leaves the entry's original InitializeTime
                // unchanged; only UpdateValue refreshes it.
                existing.CacheData = value;
            }
            else
            {
                CacheItem item = new CacheItem(DateTime.Now, value);
                // If another thread inserted the key after the TryGetValue above, GetOrAdd keeps
                // the stored item and this value is not written.
                _cacheItems.GetOrAdd(key, item);
            }
        }

        public bool HasCache(string key)
        {
            return _cacheItems.ContainsKey(key);
        }

        public void UpdateValue(string key, object value)
        {
            CacheItem item;
            if (_cacheItems.TryGetValue(key, out item))
            {
                item.CacheData = value;
                // The time is reset here so GetInitTime reports the moment of the last update.
                item.InitializeTime = DateTime.Now;
            }
        }

        public object GetValue(string key)
        {
            // A missing key returns null, the same result as a key whose stored data is null.
            object retObject = null;
            CacheItem item;

            if (_cacheItems.TryGetValue(key, out item))
            {
                retObject = item.CacheData;
            }

            return retObject;
        }

        public void RemoveValue(string key)
        {
            if (_cacheItems.ContainsKey(key))
            {
                CacheItem item;
                _cacheItems.TryRemove(key, out item);
            }
        }

        public DateTime GetInitTime(string key)
        {
            // DateTime.MinValue marks a key that is absent.
            DateTime retTime = DateTime.MinValue;
            CacheItem item;

            if (_cacheItems.TryGetValue(key, out item))
            {
                retTime = item.InitializeTime;
            }

            return retTime;
        }
    }
}
