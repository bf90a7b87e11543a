/*
 * Holds one NodeAttribute flag value per instance, with instance and static helpers that test, add
 * and clear flags by bitwise masking; SetNodeAttribute replaces the whole value.
 */
namespace Welronix.Remote
{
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
            // True when any bit of attrib is set: a value holding only flag A tested against A|B
            // reports true.
            if ((nodeAttribute & attrib) > 0) return true;
            return false;
        }

        public void AddNodeAttribute(NodeAttribute attrib)
        {
            // Only ORs when a bit of attrib is missing; the result equals a plain OR either way.
            if ((nodeAttribute & attrib) != attrib) nodeAttribute |= attrib;
        }

        public void SetNodeAttribute(NodeAttribute attrib)
        {
            nodeAttribute = attrib;
        }

        public void RemoveNodeAttribute(NodeAttribute attrib)
        {
            // Clears every bit of attrib that is currently set.
            if (HasNodeAttribute(attrib)) nodeAttribute &= ~attrib;
        }

        public static NodeAttribute AddNodeAttribute(NodeAttribute original, NodeAttribute add)
        {
            NodeAttribute ret = original;
            // Adds nothing if every bit of add is already present.
            if ((ret & add) != add) ret |= add;
            return ret;
        }

        public static NodeAttribute RemoveNodeAttribute(NodeAttribute original, NodeAttribute remove)
        {
            NodeAttribute ret = original;
            // Clears every bit of remove when any of them is set, returning original unchanged
            // otherwise.
            if ((ret & remove) > 0) ret &= ~remove;
            return ret;
        }

        public static bool HasNodeAttribute(NodeAttribute original, NodeAttribute attrib)
        {
            if ((original & attrib) > 0) return true;
            return false;
        }
    }
}
