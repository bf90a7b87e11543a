/*
 * Key/value cache guarded by one ReaderWriterLock. Lookups and listings take the reader lock and
 * mutations take the writer lock. Each value sits inside a wrapper that records the UTC time at
 * which the wrapper was created. ClearOutdated and RemoveOldest evict by that timestamp, which is
 * set on insertion or overwrite and never by reads. LockRead, LockWrite and their Release partners
 * expose the same lock so callers can hold it across several calls. Enumeration takes no lock
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Welronix.Collection;
using Welronix.Common.Threading;

namespace Welronix.Common.Cache
{
    public class GenericCache<TKey, TValue> : ICache<TKey, TValue>, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Values are wrapped so each entry carries its creation time alongside the stored value.
        /// </summary>
        private readonly Dictionary<TKey, ValueWrapper> _cache = new Dictionary<TKey, ValueWrapper>();
        protected ReaderWriterLock CacheLock = new ReaderWriterLock();

        private class ValueWrapper
        {
            public DateTime LastAccessTime { get; private set; }
            public TValue Value { get; set; }

            public ValueWrapper()
            {
                // Set once here. An overwriting Add replaces the whole wrapper, so overwriting an
                // entry resets its age.
                LastAccessTime = DateTime.UtcNow;
            }
        }

        #region Basic functions

        /// <summary>
        /// A missing key yields default(TValue). For value types this cannot be told apart from a
        /// stored default value.
        /// </summary>
        public virtual TValue Get(TKey key)
        {
            ValueWrapper value;
            using (new ReaderLock(CacheLock))
            {
                _cache.TryGetValue(key, out value);
            }

            if (value != null)
                return value.Value;
            return default(TValue);
        }

        public virtual List<TValue> List()
        {
            using (new ReaderLock(CacheLock))
            {
                return _cache.Values.Select(x => x.Value).ToList();
            }
        }

        /// <summary>
        /// The comparer works as a predicate: its one-argument Equals decides which values are
        /// included.
        /// </summary>
        public virtual List<TValue> List(ICacheComparer<TValue> comparer)
        {
            var list = new List<TValue>();
            using (new ReaderLock(CacheLock))
            {
                list.AddRange(_cache.Where(vp => comparer.Equals(vp.Value.Value)).Select(vp => vp.Value.Value));
            }
            return list;
        }

        public virtual int Remove(ICacheComparer<TValue> comparer)
        {
            var count = 0;
            var pairs = new List<TKey>();

            // Matching keys are collected under the reader lock and deleted later under a separate
            // writer lock. The returned count is the number of keys collected.
            using (new ReaderLock(CacheLock))
            {
                pairs.AddRange(_cache.Where(vp => comparer.Equals(vp.Value.Value)).Select(vp => vp.Key));
            }

            // When nothing matches, this returns 0 without ever taking the writer lock.
            if (pairs.Count <= 0)
                return count;

            using (new WriterLock(CacheLock))
                foreach (var pair in pairs)
                {
                    _cache.Remove(pair);
                    count++;
                }

            return count;
        }

        public virtual void Add(TKey key, TValue value)
        {
            Add(key, value, true);
        }

        /// <summary>
        /// With overwrite false and an existing key, control falls through to Dictionary.Add, which
        /// throws ArgumentException.
        /// </summary>
        public virtual void Add(TKey key, TValue value, Boolean overwrite)
        {
            Add(key, value, overwrite, CacheLock);
        }

        protected virtual void Add(TKey key, TValue value, Boolean overwrite, ReaderWriterLock lk)
        {
            // A null lock means the dictionary is touched here without any locking. A timeout of
            // -1 waits indefinitely for the writer lock.
            lk?.AcquireWriterLock(-1);
            try
            {
                if (_cache.ContainsKey(key) && overwrite)
                {
                    // Replacing the wrapper instead of only its Value resets LastAccessTime to
                    // now.
                    _cache[key] = new ValueWrapper {Value = value};
                    return;
                }
                
                _cache.Add(key, new ValueWrapper { Value = value });
            }
            finally
            {
                lk?.ReleaseWriterLock();
            }
        }

        public virtual void Remove(TKey key)
        {
            using (new WriterLock(CacheLock))
            {
                if (_cache.ContainsKey(key))
                    _cache.Remove(key);
            }
        }

        public virtual Int64 Count
        {
            get
            {
                Int64 count;
                using (new ReaderLock(CacheLock))
                {
                    count = _cache.Count;
                }
                return count;
            }
        }

        public virtual Pair<TKey, TValue> Find(ICacheComparer<TValue> comparer)
        {
            Pair<TKey, TValue> sres = null;

            using (new ReaderLock(CacheLock))
            {
                foreach (var pair in _cache.Where(vp => comparer.Equals(vp.Value.Value)))
                {
                    sres = new Pair<TKey, TValue>(pair.Key, pair.Value.Value);
                    break;
                }
            }

            return sres;
        }

        public virtual void Clear()
        {
            using (new WriterLock(CacheLock))
                _cache.Clear();
        }

        public virtual void Clear(TKey key)
        {
            using (new WriterLock(CacheLock))
            {
                // A null key returns early, because Dictionary.ContainsKey throws on a null key.
                if(key == null)
                    return;
                if (_cache.ContainsKey(key))
                    _cache.Remove(key);
            }
        }

        public virtual TValue[] Values()
        {
            TValue[] vals;
            
            using (new ReaderLock(CacheLock))
            {
                var count = _cache.Count;

                // An empty cache returns null rather than an empty array, so callers must check
                // for null.
                if (count <= 0)
                    return null;

                var i = 0;
                vals = new TValue[count];
            
                foreach (var pair in _cache)
                    vals[i++] = pair.Value.Value;
            }

            return vals;
        }

        public virtual TKey[] Keys()
        {
            TKey[] keys;

            using (new ReaderLock(CacheLock))
            {
                var count = _cache.Count;

                // As in Values(), an empty cache returns null instead of an empty array.
                if (count <= 0)
                    return null;

                var i = 0;
                keys = new TKey[count];
                
                foreach (var pair in _cache)
                    keys[i++] = pair.Key;
            }

            return keys;
        }
        #endregion


        public void ClearOutdated(TimeSpan olderThan)
        {
            using (new WriterLock(CacheLock))
            {
                // Example: with olderThan set to 10 minutes at 12:00 UTC, entries created before
                // 11:50 are removed. The keys are copied into a list before any removal, because a
                // Dictionary cannot be changed while it is being enumerated.
                var rm = _cache.Where(x => DateTime.UtcNow.Subtract(olderThan) > x.Value.LastAccessTime).Select(x => x.Key).ToList();
                rm.ForEach(x => _cache.Remove(x));
            }
        }

        public void RemoveOldest()
        {
            KeyValuePair<TKey, ValueWrapper> oldest;
            using (new ReaderLock(CacheLock))
                oldest = _cache.OrderBy(x => x.Value.LastAccessTime).FirstOrDefault();
            // Comparing against a default pair detects an empty cache, where FirstOrDefault
            // returns a default key with a null wrapper. The removal goes through Remove(key),
            // which takes the writer lock after the reader lock has been released.
            if(!oldest.Equals(default(KeyValuePair<TKey, ValueWrapper>)))
                Remove(oldest.Key);
        }

        /// <summary>
        /// Each Lock call must be paired with the matching Release on the same thread, because
        /// ReaderWriterLock tracks lock ownership per thread.
        /// </summary>
        public void LockRead()
        {
            CacheLock.AcquireReaderLock(-1);
        }

        public void ReleaseRead()
        {
            CacheLock.ReleaseReaderLock();
        }

        public void LockWrite()
        {
            CacheLock.AcquireWriterLock(-1);
        }

        public void ReleaseWrite()
        {
            CacheLock.ReleaseWriterLock();
        }

        public System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Lazily projects over the live dictionary. Adding or removing entries during
            // enumeration makes the dictionary enumerator throw InvalidOperationException.
            return _cache.Select(x => new KeyValuePair<TKey, TValue>(x.Key, x.Value.Value)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
