/*
 * Holds one value stored at a trie node, plus a boolean IsDeleted flag.
 */
using System;

namespace Welronix.Common.Collection.Trie
{
    public class TrieNodeContent<T>
    {
        public T Value { get; set; }
        public Boolean IsDeleted { get; set; }
    }
}
