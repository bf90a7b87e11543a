/*
 * Wraps a named MemoryCache for subclasses: entries are added with a default lifetime in minutes,
 * read, optionally removed on read, or cleared by replacing the cache. The lock object is static,
 * so all instances of all subclasses share one lock while each instance owns its own cache.
 */
namespace Galnelor.ValneLix.AuthorizationModule.Caching
{
    using System;
    using System.Runtime.Caching;
    using Galnelor.ValneLix.AuthorizationModule.Caching;
    using NetSqlAzMan.Cache;

    public abstract class CacheProviderBase
    {
        private static readonly object padlock = new object();
        private readonly string CACHE_NAME;
        private readonly int _cacheLifeTime;
        protected MemoryCache cache;

        public CacheProviderBase(string cacheName, int cacheLifetime)
        {
            CACHE_NAME = cacheName;
            cache = new MemoryCache(CACHE_NAME);
            _cacheLifeTime = cacheLifetime;
        }

        protected virtual StorageCache AzmanStorageCache { get; set; }

        protected virtual void AddItem(string key, object value)
        {
            // Expiry is absolute: a lifetime of 30 makes the entry expire 30 minutes after it is
            // added, however often it is read.
            AddItem(key, value, DateTimeOffset.Now.AddMinutes(_cacheLifeTime));
        }

        protected virtual void AddItem(string key, object value, DateTimeOffset expireDate)
        {
            lock (padlock)
            {
                // MemoryCache.Add keeps an existing entry under the same key rather than replacing
                // it.
                cache.Add(key, value, expireDate);
            }
        }

        protected virtual void RemoveItem(string key)
        {
            lock (padlock)
            {
                cache.Remove(key);
            }
        }

        protected virtual object GetItem(string key, bool remove)
        {
            lock (padlock)
            {
                var tempObject = cache[key];

                if (tempObject != null & remove)
                {
                    cache.Remove(key);
                }

                return tempObject;
            }
        }

        protected virtual void ClearCache()
        {
            this.cache.Dispose();
            this.cache = new MemoryCache(CACHE_NAME);
        }
    }
}
