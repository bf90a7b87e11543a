/*
 * Caches search result lists under the lower-cased query text. ConfigureCaching reads limits from
 * the SearchEngine settings and starts a timer that periodically drops entries older than a given
 * age. UpdateCache stores a list, and FindQueryCachedResults merges a stored list into the
 * caller's collection. After each insert and each timed cleanup, CheckTotalSize evicts the oldest
 * entries until the summed length of all stored lists is below MaxCacheItemsCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Welronix.Common.Cache;
using Welronix.Log;
using Welronix.Util;

namespace Welronix.Remote.Search
{
    public class Caching<T>
    {
        private readonly GenericCache<string, List<T>> _cache = new GenericCache<string, List<T>>();
        private static readonly Logger Log = LogManager.Instance.GetLogger("Server");
        private static Timer _timer;
        /// <summary>
        /// Static, so it is shared by every Caching&lt;T&gt; of the same T, and each
        /// ConfigureCaching call overwrites it for all of them.
        /// </summary>
        private static long MaxCacheItemsCount { get; set; }

        public void ConfigureCaching(int timerIntervalMs = 3000, int olderThanMs = 15000, long maxCacheItemsCount = 100000)
        {
            // Set before the try so the passed default survives a failure while reading the
            // settings.
            MaxCacheItemsCount = maxCacheItemsCount;

            try
            {
                Settings engineSettings = Settings.New("Server", true)["SearchEngine"];
                timerIntervalMs = engineSettings.GetInt("CacheCleaningIntervalMs", timerIntervalMs);
                olderThanMs = engineSettings.GetInt("CacheRemoveOlderThanMs", olderThanMs);
                MaxCacheItemsCount = engineSettings.GetInt64("MaxCacheItemsCount", maxCacheItemsCount);
            }
            catch (Exception)
            { }

            Log.Info("EntitySearch", "SEARCH CACHE PARAMS. CacheCleaningIntervalMs={0}ms; CacheRemoveOlderThanMs={1}ms; MaxCacheItemsCount={2}".FormatWith(timerIntervalMs, olderThanMs, MaxCacheItemsCount));

            _timer = new Timer(timerIntervalMs);
            _timer.Elapsed += (sender, e) => CheckOutdatedCache(olderThanMs);
            _timer.Start();
        }

        public bool FindQueryCachedResults(string query, ICollection<T> result)
        {
            // Keys are lower-cased on both insert and lookup, so "Foo" and "foo" share one entry.
            // An empty stored list counts as a miss.
            List<T> cachedData = _cache.Get(query.ToLower());
            if (cachedData == null || cachedData.Count == 0)
            {
                return false;
            }

            Log.Info("EntitySearch.FindQueryCachedResults", "Cached data for request {0} found.".FormatWith(query));

            // Items the caller already holds are skipped, and the method returns true even if
            // nothing new was added.
            cachedData.ForEach(x =>
            {
                if (!result.Contains(x))
                {
                    result.Add(x);
                }
            });

            return true;
        }

        public void UpdateCache(string query, List<T> result)
        {
            Log.Info("EntitySearch.UpdateCache", "Adding cache item for request {0}.".FormatWith(query));
            _cache.Add(query.ToLower(), result);
            CheckTotalSize();
        }

        private void CheckOutdatedCache(int olderThanInMs)
        {
            if (_cache.Count == 0)
            {
                return;
            }

            Log.Info("EntitySearch.CheckOutdatedCache", "Clearing cache. Current size: {0}".FormatWith(_cache.Count));
            _cache.ClearOutdated(TimeSpan.FromMilliseconds(olderThanInMs));
            Log.Info("EntitySearch.CheckOutdatedCache", "Clearing cache. Cleared cache size: {0}".FormatWith(_cache.Count));
            CheckTotalSize();
        }

        public void Clear()
        {
            _cache.Clear();
        }

        private void CheckTotalSize()
        {
            // A limit of zero or below turns size checking off.
            if (MaxCacheItemsCount <= 0)
            {
                return;
            }

            var totalCachedItemsCount = _cache.List().Sum(x => x.Count);
            Log.Info("EntitySearch.CheckTotalSize", "Cache size={0} items. Allowed amount={1}".FormatWith(totalCachedItemsCount, MaxCacheItemsCount));
            if (totalCachedItemsCount < MaxCacheItemsCount)
            {
                return;
            }
            
            Log.Info("EntitySearch.CheckTotalSize", "Total size of cached data is too large ({0} itmes). Shrinking...".FormatWith(totalCachedItemsCount));
            // Totals count list items, not entries. Example with limit 100 and entries of 60
            // (oldest) and 50: the total of 110 removes the 60, then 50 ends the loop. A total
            // equal to the limit also triggers shrinking.
            while (totalCachedItemsCount >= MaxCacheItemsCount)
            {
                _cache.RemoveOldest();
                totalCachedItemsCount = _cache.List().Sum(x => x.Count);
                Log.Info("EntitySearch.CheckTotalSize", "Shrinking... Current size {0} itmes.".FormatWith(totalCachedItemsCount));
            }
        }
    }
}
