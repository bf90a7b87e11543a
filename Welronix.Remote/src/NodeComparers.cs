using System;
using Welronix.Collection;
using Welronix.Common;

namespace Welronix.Remote {
    /// <summary>A comparer that compares nodes by name.</summary>
    public class NodeNameComparer : INodeComparer<IDirectoryNode> {
        private string name;
        /// <summary>
        /// Stays false under the one-argument constructor, so archived nodes are skipped.
        /// </summary>
        private bool archived;

        /// <summary>Instantiate a node name comparer.</summary>
        public NodeNameComparer(string name) {
            this.name = name;
        }

        /// <summary>Instantiate a node name comparer.</summary>
        public NodeNameComparer(string name, bool archived) {
            this.name = name;
            this.archived = archived;
        }

        /// <summary>Node comparison</summary>
        /// <param name="obj">a directory node.</param>
        /// <returns>true if names match, false otherwise.</returns>
        public bool Equals(IDirectoryNode obj) {
            // With archived false, only non-archived nodes pass; with true, every node passes.
            // Names match ignoring case under the current thread culture, so results can differ
            // between cultures.
            return (archived || obj.Archived == archived) && obj.NodeName.Equals(name, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>A comparer that compares nodes by identifier.</summary>
    public class NodeIdComparer : INodeComparer<IDirectoryNode> {
        private string id;
        private bool archived;

        /// <summary>Instantiate a node identifier comparer.</summary>
        public NodeIdComparer(string id) {
            this.id = id;
        }

        /// <summary>Instantiate a node identifier comparer.</summary>
        public NodeIdComparer(string id, bool archived) {
            this.id = id;
            this.archived = archived;
        }

        /// <summary>Node comparison</summary>
        /// <param name="obj">a directory node.</param>
        /// <returns>true if identifiers match, false otherwise.</returns>
        public bool Equals(IDirectoryNode obj) {
            // Identifiers match through NodeId.Equals, without the case folding used for names.
            // Archived nodes pass only when archived is true.
            return (archived || obj.Archived == archived) && obj.NodeId.Equals(id);
        }
    }
}
