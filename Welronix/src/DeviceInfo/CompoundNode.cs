/*
 * A device-info node with no field attributes that passes logging-begin and logging-end
 * notifications up to its parent node.
 */
namespace Welronix.DeviceInfo
{
    public class CompoundNode : DeviceInfoNode
    {
        protected internal CompoundNode(string name)
            : base(name, FieldAttributes.None)
        {
        }

        public override void OnLoggingBegin()
        {
            // A node without a parent drops the notification, so forwarding stops at the top of
            // the tree.
            if (parentNode != null)
                ((DeviceInfoNode)(object)parentNode).OnLoggingBegin();
        }

        public override void OnLoggingEnd()
        {
            if (parentNode != null)
                ((DeviceInfoNode)(object)parentNode).OnLoggingEnd();
        }
    }
}
