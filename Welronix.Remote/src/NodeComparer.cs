using System;
using System.Collections.Generic;

using Welronix.Collection;

namespace Welronix.Remote
{
    /// <summary>
    /// Checks a node's entity type.
    /// </summary>
    public class NodeTypeComparer : INodeComparer<IDirectoryNode>
    {
        private EntityType etype;
        private bool archived;

        /// <summary>
        /// Node Comparer.
        /// </summary>
        /// <param name="etype">The <see cref="EntityType"/> to Test for.</param>
        public NodeTypeComparer(EntityType etype)
        {
            this.etype = etype;
        }

        /// <summary>
        /// Node Comparer.
        /// </summary>
        /// <param name="etype">The <see cref="EntityType"/> to Test for.</param>
        /// <param name="archived">Whether or not the node is archived.</param>
        public NodeTypeComparer(EntityType etype, bool archived)
        {
            this.etype = etype;
            this.archived = archived;
        }

        /// <summary>
        /// Test if this node equals the entity type given.
        /// </summary>
        /// <param name="obj">Node to test.</param>
        /// <returns>True if node is of entity type given.</returns>
        public bool Equals(IDirectoryNode obj)
        {
            return ((archived || obj.Archived == archived) && ((etype & obj.EntityType) > 0));
        }
    }

    /// <summary>
    /// Checks a node's attributes.
    /// </summary>
    public class NodeAttributeComparer : INodeComparer<IDirectoryNode>
    {
        private NodeAttribute attrib;
        private bool archived;

        /// <summary>
        /// Checks a node's attributes.
        /// </summary>
        /// <param name="a">Attribute to test for.</param>
        public NodeAttributeComparer(NodeAttribute a)
        {
            this.attrib = a;
        }

        /// <summary>
        /// Checks a node's attributes.
        /// </summary>
        /// <param name="a">Attribute to test for.</param>
        /// <param name="archived">Whether or not the node is archived.</param>
        public NodeAttributeComparer(NodeAttribute a, bool archived)
        {
            this.attrib = a;
            this.archived = archived;
        }

        /// <summary>
        /// Test if this node has the attribute given.
        /// </summary>
        /// <param name="obj">Node to test.</param>
        /// <returns>True if node has the attribute given.</returns>
        public bool Equals(IDirectoryNode obj)
        {
            return ((archived || (obj.Archived == archived)) && ((obj.NodeAttributes & attrib) > 0));
        }
    }

    /// <summary>
    /// Check a node's metadata table for a given row and compare its value. If value is null simply finds row.
    /// </summary>
    public class NodeMetaComparer : INodeComparer<IDirectoryNode>
    {
        private string rowname, rowvalue;
        private bool archived;

        /// <summary>
        /// Check a node's metadata table for a given row and compare its value. If value is null simply finds row.
        /// </summary>
        /// <param name="rowname">Metadata row name.</param>
        /// <param name="rowvalue">Metadata row value; if null looks for only row existance.</param>
        public NodeMetaComparer(string rowname, string rowvalue)
        {
            this.rowname = rowname;
            this.rowvalue = rowvalue;
        }

        /// <summary>
        /// Check a node's metadata table for a given row and compare its value. If value is null simply finds row.
        /// </summary>
        /// <param name="rowname">Metadata row name.</param>
        /// <param name="rowvalue">Metadata row value; if null looks for only row existance.</param>
        /// <param name="archived">Whether or not the node is archived.</param>
        public NodeMetaComparer(string rowname, string rowvalue, bool archived) : this(rowname, rowvalue)
        {
            this.archived = archived;
        }

        /// <summary>
        /// Test if this node has the metadata row and value given.
        /// </summary>
        /// <param name="obj">Node to test.</param>
        /// <returns>True if the row exists and its value matches.</returns>
        public bool Equals(IDirectoryNode obj)
        {
            if (archived || (obj.Archived == archived)){
                if (obj.Metadata != null && obj.Metadata.HasRow(this.rowname)){
                    return (this.rowvalue == null ? true : obj.Metadata.GetValue(this.rowname).Equals(this.rowvalue));
                }
            }

            return false;
        }
    }
}
