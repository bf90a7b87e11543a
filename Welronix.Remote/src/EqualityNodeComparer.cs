using System;
using System.Collections.Generic;

namespace Welronix.Remote
{
    /// <summary>
    /// Compares two nodes by checking their Node Id values.
    /// </summary>
    public class EqualityNodeComparer : IEqualityComparer<IDirectoryNode>
    {
        /// <summary>
        /// Compares two nodes by checking their Node Id values.
        /// </summary>
        /// <param name="x">Node to compare.</param>
        /// <param name="y">Node to compare.</param>
        /// <returns>If Node Id values are equal.</returns>
        public bool Equals(IDirectoryNode x, IDirectoryNode y)
        {
            return x.NodeId.Equals(y.NodeId);
        }


        /// <summary>
        /// Hash code of the node's Node Id.
        /// </summary>
        /// <param name="obj">Node to hash.</param>
        /// <returns>Hash code.</returns>
        public int GetHashCode(IDirectoryNode obj)
        {
            return obj.NodeId == null ? 0 : obj.NodeId.GetHashCode();
        }
    }
}
