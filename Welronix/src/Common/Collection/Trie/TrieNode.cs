/*
 * Trie node that consumes one character per level and stores its children compactly. The first
 * child lives in _singleChild, and a list is built only when a second child appears or when
 * Children() is first called; in both cases the first child sits at index 0. GetOrCreateChild
 * builds paths during insertion, GetChildOrNull follows them during lookup, and AddValue attaches
 * values to a node without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Common.Collection.Trie
{
    public class TrieNode<TValue> : TrieNodeBase<TValue>
    {
        protected override int KeyLength => 1;

        private List<TrieNode<TValue>> _children;
        private TrieNode<TValue> _singleChild;
        private char _key;
        
        public override IEnumerable<TrieNodeBase<TValue>> Children()
        {
            // No first child means no children at all, since _children is only ever built around
            // _singleChild.
            if (_singleChild == null)
                return Enumerable.Empty<TrieNodeBase<TValue>>();
            var result = _children;
            if (result == null)
                result = _children = new List<TrieNode<TValue>>(1) { _singleChild };
            return result;
        }

        protected override TrieNodeBase<TValue> GetOrCreateChild(char key)
        {
            if (_singleChild != null)
            {
                if (_singleChild._key == key)
                    return _singleChild;
            }

            if (_singleChild == null)
            {
                _singleChild = new TrieNode<TValue> {_key = key};
                return _singleChild;
            }
            else
            {
                if (_children == null)
                {
                    // Example: children 'a' then 'b' give _singleChild = 'a' and _children = ['a',
                    // 'b'], and the new node is returned from index 1.
                    _children = new List<TrieNode<TValue>> { _singleChild, new TrieNode<TValue>{ _key = key} };
                    return _children[1];
                }

                var node = _children.Find(x => x._key == key);

                if (node != null)
                    return node;

                node = new TrieNode<TValue> {_key = key};
                _children.Add(node);
                return node;
            }
        }

        protected override TrieNodeBase<TValue> GetChildOrNull(String query, Int32 position)
        {
            if (query == null)
                throw new ArgumentNullException(nameof(query));

            if (_singleChild == null)
                return null;

            // position must be a valid index into query. The first child is tested first, so the
            // list search only matters for the later children.
            if (_singleChild._key == query[position])
                return _singleChild;

            return _children?.Find(x => x._key == query[position]);
        }

        protected override TrieNodeContent<TValue> AddValue(String key, TValue value)
        {
            // An equal value returns the existing content entry instead of adding another one.
            // IsDeleted is not checked here, and key is unused.
            TrieNodeContent<TValue> content = Content.FirstOrDefault(x => x.Value.Equals(value));

            if (content != null)
                return content;

            content = new TrieNodeContent<TValue> { Value = value };
            Content.Add(content);
            return content;
        }
    }
}
