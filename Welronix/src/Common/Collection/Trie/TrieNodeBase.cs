using System;
using System.Collections.Generic;

namespace Welronix.Common.Collection.Trie
{
    /// <summary>
    /// A trie node: the values stored at it and the way to its children, one key character each.
    /// </summary>
    public abstract class TrieNodeBase<TValue>
    {
        protected List<TrieNodeContent<TValue>> Content = new List<TrieNodeContent<TValue>>();

        protected abstract int KeyLength { get; }

        public abstract IEnumerable<TrieNodeBase<TValue>> Children();

        protected abstract TrieNodeBase<TValue> GetOrCreateChild(char key);

        protected abstract TrieNodeBase<TValue> GetChildOrNull(String query, Int32 position);

        protected abstract TrieNodeContent<TValue> AddValue(String key, TValue value);
    }
}
