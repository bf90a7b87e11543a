using System;
using System.Collections.Generic;
using Welronix.Collection;

namespace Welronix.Common.Cache
{
    /// <summary>
    /// A keyed cache (GenericCache).
    /// </summary>
    public interface ICache<TKey, TValue>
    {
        TValue Get(TKey key);
        List<TValue> List();
        List<TValue> List(ICacheComparer<TValue> comparer);
        int Remove(ICacheComparer<TValue> comparer);
        void Add(TKey key, TValue value);
        void Add(TKey key, TValue value, Boolean overwrite);
        void Remove(TKey key);
        Int64 Count { get; }
        Pair<TKey, TValue> Find(ICacheComparer<TValue> comparer);
        void Clear();
        void Clear(TKey key);
        TValue[] Values();
        TKey[] Keys();
    }

    /// <summary>
    /// Selects cached values: Equals is true for each value to list, remove or find.
    /// </summary>
    public interface ICacheComparer<T>
    {
        bool Equals(T value);
    }
}
