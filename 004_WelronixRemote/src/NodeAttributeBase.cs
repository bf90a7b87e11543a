namespace Welronix.Remote
{
    /// <summary>
    /// Holds combinable NodeAttribute flags.
    /// </summary>
    public class NodeAttributeBase
    {
        protected NodeAttribute nodeAttribute; 
        public NodeAttribute NodeAttributes
        {
            get { return nodeAttribute; }
            set { nodeAttribute = value; }
        }

        public bool HasNodeAttribute(NodeAttribute attrib)
        {
            // True if any bit of attrib is set, not necessarily all of them.
            if ((nodeAttribute & attrib) > 0) return true;
            return false;
        }

        public void AddNodeAttribute(NodeAttribute attrib)
        {
            if (!HasNodeAttribute(attrib)) nodeAttribute |= attrib;
        }

        public void SetNodeAttribute(NodeAttribute attrib)
        {
            nodeAttribute = attrib;
        }

        public void RemoveNodeAttribute(NodeAttribute attrib)
        {
            // XOR after an any-bit test: for a multi-bit attrib only partly set, the unset bits
            // get switched on.
            if (HasNodeAttribute(attrib)) nodeAttribute ^= attrib;
        }

        public static NodeAttribute AddNodeAttribute(NodeAttribute original, NodeAttribute add)
        {
            NodeAttribute ret = original;
            // Adds nothing if any bit of add is already present.
            if ((ret & add) <= 0) ret |= add;
            return ret;
        }

        public static NodeAttribute RemoveNodeAttribute(NodeAttribute original, NodeAttribute remove)
        {
            NodeAttribute ret = original;
            if ((ret & remove) > 0) ret ^= remove;
            return ret;
        }

        public static bool HasNodeAttribute(NodeAttribute original, NodeAttribute attrib)
        {
            if ((original & attrib) > 0) return true;
            return false;
        }
    }
}
