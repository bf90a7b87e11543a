using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace Welronix.Archive
{
	#region ArchiveNode
	/// <summary>
	/// Represents a single node in a RevExchange archive.
	/// </summary>
	public class ArchiveNode : IEnumerable<ArchiveNode>
	{
		/// <summary>
		/// Children form a singly linked list. childNodes points to the first child, nextNode
		/// chains siblings, and a null nextNode marks the last sibling.
		/// </summary>
		protected internal ArchiveNode parentNode = null;
		protected internal ArchiveNode nextNode = null;
		protected internal ArchiveNode childNodes = null;
		protected NodeType type = NodeType.Any;
		protected String name;

		#region Constructors
		/// <summary>
		/// The constructor attaches this node immediately as the last child of parentNode. A null
		/// parent produces a root node.
		/// </summary>
		protected internal ArchiveNode(String name, ArchiveNode parentNode, NodeType type)
		{
			this.name = name;
			this.parentNode = parentNode;
			this.type = type;
			this.AttachToParent(parentNode);
		}
		#endregion

		#region Internal methods

		/// <summary>
		/// Appending means walking the whole sibling chain, so building a folder with n children
		/// costs O(n²). Calling this on a node that is already attached links it in a second time.
		/// </summary>
		protected internal void AttachToParent(ArchiveNode parentNode)
		{
			if (parentNode != null)
			{
				ArchiveNode node = parentNode;

				if (!node.HasChildren)
					node.childNodes = this;
				else
				{
					node = node.childNodes;

					while (!node.IsLastNode)
						node = node.NextNode;

					node.nextNode = this;
				}

				this.parentNode = parentNode;
			}
		}

		#endregion
		#region Public Properties

		#region Name

		/// <summary>
		/// Gets or sets the name of the node.
		/// </summary>
		public String Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		#endregion
		#region Nodes

		/// <summary>
		/// Gets the collection of child nodes.
		/// </summary>
		public ArchiveNode Nodes
		{
			get { return this.childNodes; }
		}

		#endregion
		#region NextNode

		/// <summary>
		/// Gets the sibling node (the next node in the collection).
		/// </summary>
		public ArchiveNode NextNode
		{
			get { return this.nextNode; }
		}

		#endregion
		#region ParentNode

		/// <summary>
		/// Gets the parent node.
		/// </summary>
		public ArchiveNode ParentNode
		{
			get { return this.parentNode; }
		}

		#endregion
		#region Type
		/// <summary>
		/// Gets the type of Node this node is.
		/// </summary>
		public NodeType Type
		{
			get { return this.type; }
		}
		#endregion
		#region IsLastNode

		/// <summary>
		/// Gets a value indicating whether this node is the last in the collection in the parent node.
		/// </summary>
		public bool IsLastNode
		{
			get { return this.nextNode == null; }
		}

		#endregion
		#region IsRootNode

		/// <summary>
		/// Gets a value indicating whether this node is a root (has no parent nodes)
		/// </summary>
		public bool IsRootNode
		{
			get { return this.parentNode == null; }
		}

		#endregion
		#region HasChildren

		/// <summary>
		/// Gets a value indicating whether this node has child nodes.
		/// </summary>
		public bool HasChildren
		{
			get { return this.childNodes != null; }
		}

		/// <summary>
		/// This only clears the head pointer. The former children keep their parentNode references.
		/// </summary>
		public void DropChildren()
		{
			this.childNodes = null;
		}

		#endregion
		#region FindNodeByPath

		/// <summary>
		/// Searches for one of this node's child nodes by using a path.
		/// </summary>
		/// <param name="pathAndName">Path of the node and what to search for</param>
		/// <returns>The ArchiveNode we found, or null if we didn't find one.</returns>
		public ArchiveNode FindNodeByPath(string pathAndName)
		{
			ArchiveNode node = null;
			ArchiveNode children = this.Nodes;
			char[] pathDelims = new char[] { '\\', '/' };

			string[] pathParts = pathAndName.Split(pathDelims, StringSplitOptions.RemoveEmptyEntries);

			foreach (String part in pathParts)
			{
				if (children == null)
					return null;

				if ((node = children.FindNode(part, NodeType.Any, false)) == null)
					break;

				children = node.Nodes;
			}

			return node;
		}

		#endregion
		#region FindNode
		/// <summary>
		/// Searches the node and its children for a node matching a specific name, case insensitive. 
		/// Optionally searches child node's children.
		/// </summary>
		/// <param name="name">The name of the node to
		/// search for</param>
		/// <param name="type">What type of node</param>
		/// <param name="searchChildren">True to search and drill into all child
		/// nodes, or false to only search one level deep.</param>
		/// <returns>The located node, or null if no node found.</returns>
		public ArchiveNode FindNode(String name, NodeType type, bool searchChildren)
		{
			ArchiveNode searchNode = this;
			ArchiveNode nodeFound = null;

			// A root node is never compared itself; the search starts from its first child. On a
			// non-root node the search starts at the node itself and then moves across its
			// following siblings.
			if (this.IsRootNode)
				searchNode = this.Nodes;

			for (ArchiveNode childNode = searchNode; childNode != null; childNode = childNode.NextNode)
			{
				if (type == NodeType.Any || type == childNode.Type)
				{
					if (name.Equals(childNode.Name, StringComparison.CurrentCultureIgnoreCase))
					{
						nodeFound = childNode;
						break;
					}
				}
				if (searchChildren && childNode.HasChildren)
				{
					if ((nodeFound = childNode.Nodes.FindNode(name, type, searchChildren)) != null)
						break;
				}
			}

			return nodeFound;
		}

		#endregion
		#region GetFullPath

		/// <summary>
		/// Gets the full qualified path to this node by working our way up the parent nodes.
		/// </summary>
		/// <returns>The full path to this node, without a leading slash.</returns>
		public string GetFullPath()
		{
			StringBuilder sb = new StringBuilder(256);
			ArchiveNode node = this;

			while (node != null)
			{
				String name = node.name;

				// The separator is added only when a parent exists, so the root's name is placed
				// first with no leading slash. For example, root "A", child "b", grandchild "c"
				// gives "A/b/c".
				if ((node = node.parentNode) != null)
					name = '/' + name;

				sb.Insert(0, name);
			}

			return sb.ToString();
		}

		#endregion
		#region Detach
		/// <summary>
		/// Detaches _this_ node from our parent node. Primarily a utility method.
		/// </summary>
		/// <returns>True if detached, or false if the node could not be detached
		/// (for example, if the node is the root of the archive).</returns>
		public bool Detach()
		{
			if (this.IsRootNode)
				return false;

			ArchiveNode testNode;
			ArchiveNode parentNode = this.parentNode;

			// If this node is the first child, the parent's head pointer moves to the next
			// sibling. The parentNode field is not cleared.
			if ((testNode = parentNode.childNodes) == this)
			{
				parentNode.childNodes = this.nextNode;
				this.nextNode = null;

				return true;
			}

			while (testNode != null)
			{
 				if (testNode.nextNode == this)
				{
					testNode.nextNode = this.nextNode;
					this.nextNode = null;

					return true;
				}

				testNode = testNode.nextNode;
			}
			
			return false;
		}
		#endregion
		#region Read
		/// <summary>
		/// Reads data from this node
		/// </summary>
		/// <param name="stream">The stream to read from.</param>
		public virtual void Read(IArchiveStream stream)
		{
			throw new WelronixArchiveException(ArchiveResult.NotImplemented);
		}
		#endregion
		#region Write

		/// <summary>
		/// Recursively writes out this node and its children to a stream.
		/// </summary>
		/// <param name="stream">A Stream to write to.</param>
		public virtual void Write(IArchiveStream stream)
		{
			// The null check runs before the root check, so Write(null) throws even on a root
			// node. A root node writes nothing at all.
			if (stream == null)
				throw new WelronixArchiveException("Stream must not be null");

			if (this.IsRootNode)
				return;

			ArchiveInternal.NodeHeader h;
			byte[] nodeBytes;
			// nameLength is cast to UInt16, so a name longer than 65535 UTF-8 bytes would record a
			// wrong length.
			byte[] nameBytes = Encoding.UTF8.GetBytes(this.name);

			h.type = (UInt16)this.Type;
			h.flags = 0;
			h.nameLength = (UInt16)nameBytes.Length;

			if (this.HasChildren)
				h.flags |= ArchiveInternal.NODE_FLAG_HASCHILDREN;
			if (this.IsLastNode)
				h.flags |= ArchiveInternal.NODE_FLAG_LAST;
			// NOCONTENT is taken from the target stream, so every node written to that stream
			// carries the same flag.
			if (stream.ExcludeContent)
				h.flags |= ArchiveInternal.NODE_FLAG_NOCONTENT;

			nodeBytes = h.GetBytes();

			// Write the node header
			stream.Write(nodeBytes, 0, nodeBytes.Length);

			// Write the node name
			stream.Write(nameBytes, 0, nameBytes.Length);
		}
		#endregion

		#region ArchiveNodeEnumerator

		/// <summary>
		/// Walks one sibling chain starting at the node passed in. Enumerating a node therefore
		/// yields that node and its following siblings, not its children.
		/// </summary>
		private class ArchiveNodeEnumerator : IEnumerator<ArchiveNode>
		{
			private ArchiveNode nodes;
			private ArchiveNode currentNode;

			public ArchiveNodeEnumerator(ArchiveNode nodes)
			{
				this.nodes = nodes;
			}

			#region IEnumerator<ArchiveNode> members

			public ArchiveNode Current
			{
				get { return this.currentNode; }
			}

			public void Dispose()
			{	
			}

			Object IEnumerator.Current
			{
				get { return this.currentNode; }
			}

			public bool MoveNext()
			{
				if (this.currentNode == null)
					this.currentNode = nodes;
				else
					this.currentNode = this.currentNode.NextNode;

				return (this.currentNode != null) ? true : false;
			}

			public void Reset()
			{
				this.currentNode = null;
			}

			#endregion
		}

		#endregion
		#region IEnumerable<ArchiveNode> members

		public IEnumerator<ArchiveNode> GetEnumerator()
		{
			return new ArchiveNodeEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new ArchiveNodeEnumerator(this);
		}

		#endregion
	}
	#endregion
	#endregion
}
