using System.Collections.Generic;
using System.Xml;
using Welronix.Remote.Device;

namespace Galnelor.ValneLix.Sdm.Integration.Models
{
    /// <summary>
    /// One device group of the SDM group tree with the groups nested in it.
    /// </summary>
    public class OuTreeNode
    {
        /// <summary>
        /// Reads the group element and, in document order, the group elements nested in it.
        /// </summary>
        public OuTreeNode(XmlNode groupNode)
        {
            DeviceGroup group = new DeviceGroup(groupNode);
            Id = group.NodeId;
            Name = group.NodeName;
            Children = new List<OuTreeNode>();
            foreach (XmlNode child in groupNode.SelectNodes(DeviceGroup.XMLNODENAME))
            {
                Children.Add(new OuTreeNode(child));
            }
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public List<OuTreeNode> Children { get; private set; }
    }
}
