/*
 * Builds a chain of search steps, each with a key, an operation and an optional result list,
 * linked to a single child and a single parent. Nodes are created only through NewChild, which
 * attaches the new node below its parent. GetRoot walks up the chain and PrintSearch walks down it
 * to render the steps as text.
 */
using System.Collections.Generic;

namespace Welronix.Remote.Search
{
    internal class SearchNode<T>
    {
        private readonly string Key;
        private SearchOperation Operation;
        internal List<T> Result;

        private SearchNode<T> Child;
        private SearchNode<T> Parent;
        SearchNode(string key, SearchOperation op)
        {
            Key = key;
            Operation = op;
        }

        internal SearchNode<T> NewChild(string key, SearchOperation op)
        {
            return NewChild(this, key, op);
        }

        /// <summary>
        /// The constructor is private, so nodes come only from here. A null parent creates a new
        /// root.
        /// </summary>
        internal static SearchNode<T> NewChild(SearchNode<T> parent, string key, SearchOperation op)
        {
            SearchNode<T> newChild = new SearchNode<T>(key, op);
            if (parent != null)
            {
                parent.Attach(newChild);
            }
            return newChild;
        }

        void Attach(SearchNode<T> child)
        {
            // A node holds only one child, so attaching replaces any earlier child, and that
            // earlier child still points at this node as its parent.
            Child = child;
            child.Parent = this;
        }

        internal SearchNode<T> GetRoot()
        {
            // Recurses up the Parent links, so the recursion depth equals the distance to the
            // root.
            return IsRoot() ? this : Parent.GetRoot();
        }

        bool IsRoot()
        {
            return Parent == null;
        }

        internal string PrintSearch()
        {
            string searchkeys = ToString();
            // Starts at this node rather than the root, and appends each descendant's ToString
            // after a space.
            for (var node = this; node.Child != null; node = node.Child)
            {
                searchkeys += " " + node.Child;
            }
            return searchkeys;
        }

        public override string ToString()
        {
            // Shows the operation only when it is not None and the result count only when a result
            // is set, e.g. "AND key(3)".
            return string.Format("{0}{1}{2}", Operation == SearchOperation.None ? "" : Operation + " ", Key == null ? "" : Key,
                Result != null ? "(" + Result.Count + ")" : "");
        }


    }
}
