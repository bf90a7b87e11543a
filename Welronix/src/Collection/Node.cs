/*
 * Builds a general tree in which each node's children form a circular doubly linked ring.
 * Parent.Child points at the first child, and that child's Prev is the last one, so the end of the
 * ring is reached in one step. AttachTo, Attach and Detach keep the ring, the first-child pointer
 * and Parent consistent. The search methods walk a sibling ring from the current node to the last
 * child and recurse into children or parents, bounded by a level count.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Welronix.Collection
{
	/// <summary>
	/// Zusatzfunktion die eine doppelt verkettete Baum-Liste bietet
	/// </summary>
	public class Node<T>
	{
		protected Node<T> Parent;
		protected Node<T> Child;
		protected Node<T> Prev;
		protected Node<T> Next;

        protected T data;
		
		public Node()
		{
            // A fresh node is a sibling ring of one; Detach and the sibling walks rely on Next
            // never being null.
            Prev = this;
            Next = this;
            data = default(T);
		}

		public Node(T data)
		{
			this.data = data;
            Prev = this;
            Next = this;
		}

		public Node(Node<T> node)
		{
			Parent = null;
			Child = null;
			Prev = this;
			Next = this;
			// Joins node as its last child; node must not be null.
			AttachTo(node);
		}

		public Node(Node<T> node, T data) : this(node)
		{
			this.data = data;
		}

		~Node()
		{
			Detach();
		}

		public Type NodeType
		{
			get { return typeof(T); }
		}

		public bool IsRoot()
		{
			return (Parent == null);
		}

		public bool HasParent()
		{
			return (Parent != null);
		}

		public bool HasChild()
		{
			return (Child != null);
		}

		private bool IsFirstChild()
		{
			return (Parent != null && Parent.Child == this);
		}

		public bool IsLastChild()
		{
            // The first child's Prev is the end of the ring, so this identifies the last child;
            // sibling walks stop here instead of wrapping round to the first.
            return (Parent != null && Parent.Child.Prev == this); 
		}

		public virtual void AttachTo(Node<T> newParent)
		{
			// Leaving the old ring first keeps the node from sitting in two rings; newParent must
			// not be null, since Parent.Child is read after the detach.
			if (Parent != null)
				Detach();
			Parent = newParent;
			if (Parent.Child != null)
			{
				// Splices this node in between the current last child and the first child, which
				// appends it at the end of the ring.
				Prev = Parent.Child.Prev;
				Next = Parent.Child;
				Parent.Child.Prev.Next = this;
				Parent.Child.Prev = this;
			}
			else
				Parent.Child = this;
		}

		public virtual void Attach(Node<T> newChild)
		{
			if (newChild.HasParent())
				newChild.Detach();
			newChild.Parent = this;
			if (Child != null)
			{
				newChild.Prev = Child.Prev;
				newChild.Next = Child;
				Child.Prev.Next = newChild;
				Child.Prev = newChild;
			}
			else
				Child = newChild;
		}

		public virtual void Detach()
		{
			if (Parent != null && Parent.Child == this)
			{
                // If the first child leaves, its next sibling becomes first; a ring of one leaves
                // the parent childless.
                if (Next != this)
                    Parent.Child = Next;
                else
                    Parent.Child = null;
            }

			// Closes the gap in the old ring, then resets this node to a parentless ring of one;
			// Child is kept, so the subtree moves with the node.
			Prev.Next = Next;
			Next.Prev = Prev;
			Prev = this; 
			Next = this;
			Parent = null;
		}

		/// <summary>
		/// Zählt die Nodes des Nodebaumes
		/// </summary>
		public int CountNodes()
		{
			// Counts this node plus every node below it; siblings of this node are not counted.
			int count = 1;
			if (Child != null)
			{
				Node<T> iter = Child;
				do
				{
					count += iter.CountNodes();
					iter = iter.Next;
				} while (iter != Child);
			}
			return count;
		}

		/// <summary>
		/// Gibt die Root des Nodebaums zurück
		/// </summary>
		public Node<T> FindRoot()
		{
			if (Parent != null)
				return Parent.FindRoot();
			else
				return this;
		}

		
		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
		public Node<T> FindNode(System.Collections.Generic.IEqualityComparer<T> comparer, T obj)
		{
			Node<T> node = null;
			Node<T> iter = this;
			// Checks this node, then its subtree depth-first, then later siblings; the walk ends
			// at the last child, so siblings before the start node are skipped, and a root checks
			// only itself and its subtree.
			while (iter != null)
			{
				if (comparer.Equals(iter.data, obj))
					return iter;
				if (iter.HasChild())
					node = iter.ChildNode.FindNode(comparer, obj);
				if (node != null || !iter.HasParent() || iter.IsLastChild())
					break;
				iter = iter.NextNode;
			}
			return node;
		}

		public Node<T> FindNode(INodeComparer<T> comparer)
		{
			return FindNode(comparer, int.MaxValue);
		}

        public Node<T> FindNode(INodeComparer<T> comparer, int level)
		{
			Node<T> node = null;
			// Starts at the first child with level - 1, so level 1 tests only the children and
			// level 2 also the grandchildren; this node itself is never tested.
			if (HasChild())
				node = Child.FindNode(comparer, true, level - 1);
			return node;
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
        public Node<T> FindNode(INodeComparer<T> comparer, bool checkThis, int level)
		{
			return FindNode(comparer, checkThis, true, level);
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
        public Node<T> FindNode(INodeComparer<T> comparer, bool checkThis, bool checkSiblings, int level)
		{
			Node<T> node = null;
			Node<T> iter = this;
			while (iter != null)
			{
				if (checkThis && comparer.Equals(iter.data))
					return iter;
				if (level > 0 && iter.HasChild())
					node = iter.ChildNode.FindNode(comparer, true, true, level - 1);
				if (node != null || !checkSiblings || !iter.HasParent() || iter.IsLastChild())
					break;
				iter = iter.NextNode;
			}
			return node;
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
        public List<Node<T>> FindNodes(INodeComparer<T> comparer, bool checkThis, int level)
		{
            List<Node<T>> result = new List<Node<T>>();
			FindNodes(comparer, checkThis, true, level, result);
			return result;
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
        public List<Node<T>> FindNodes(INodeComparer<T> comparer, bool checkThis, bool checkSiblings, int level)
		{
            List<Node<T>> result = new List<Node<T>>();
			FindNodes(comparer, checkThis, checkSiblings, level, result);
			return result;
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
		protected void FindNodes(INodeComparer<T> comparer, bool checkThis, int level, List<Node<T>> result)
		{
			FindNodes(comparer, checkThis, true, level, result);
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
        protected void FindNodes(INodeComparer<T> comparer, bool checkThis, bool checkSiblings, int level, List<Node<T>> result)
		{
			Node<T> iter = this;
			while (iter != null)
			{
				// Every match is collected, and the walk does not stop at the first one.
				if (checkThis && comparer.Equals(iter.data))
					result.Add(iter);
				if (level > 0 && iter.HasChild())
					iter.ChildNode.FindNodes(comparer, true, true, level - 1, result);
				if (!checkSiblings || !iter.HasParent() || iter.IsLastChild())
					break;
				iter = iter.NextNode;
			}
		}


		public Node<T> FindParent(INodeComparer<T> comparer, bool checkSiblings, int level)
		{
			return FindParent(comparer, false, checkSiblings, level);
		}

		/// <summary>
		/// Sucht ein Node im Nodebaum
		/// </summary>
        protected Node<T> FindParent(INodeComparer<T> comparer, bool checkThis, bool checkSiblings, int level)
		{
			Node<T> node = null;
			Node<T> iter = this;
			while (iter != null)
			{
				if (checkThis && comparer.Equals(iter.data))
					return iter;
				if (level > 0 && iter.HasParent())
					node = iter.ParentNode.FindParent(comparer, true, checkSiblings, --level);
				if (node != null || !checkSiblings || !iter.HasParent() || iter.IsLastChild())
					break;
				iter = iter.NextNode;
			}
			return node;
		}

		public Node<T> ParentNode
		{
			get { return Parent; }
			// These setters write the raw link with no ring bookkeeping, so the tree stays
			// consistent only if the caller also updates the matching links.
			set { Parent = value; }
		}

		public Node<T> ChildNode
		{
			get { return Child; }
			set { Child = value; }
		}

		public Node<T> PrevNode
		{
			get { return Prev; }
			set { Prev = value; }
		}

		public Node<T> NextNode
		{
			get { return Next; }
			set { Next = value; }
		}

		public T Data
		{
			get { return data; }
			set { data = value; }
		}
	}
}
