using System.Collections.Generic;
using System.Xml;
using Welronix.Remote.Acl;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// A domain as the server sends it at login and on getdomain: the domain info, its location
    /// and its access control list (the acl element's aclblacklistitem/aclwhitelistitem children).
    /// </summary>
    public class Domain : DomainInfo
    {
        public Domain(XmlNode node) : base(node)
        {
        }

        /// <summary>
        /// Where the domain is hosted; "" when the server gives none, never null.
        /// </summary>
        public string Location { get; private set; } = "";

        public IList<AclItem> AccessControlList { get; private set; } = new List<AclItem>();

        public override bool XmlRead(XmlNode node)
        {
            if (!base.XmlRead(node))
            {
                return false;
            }
            this.Location = XmlHelper.GetAttribute(node, "location", "");
            List<AclItem> acl = new List<AclItem>();
            XmlNode aclNode = node.SelectSingleNode("acl");
            if (aclNode != null)
            {
                foreach (XmlNode n in aclNode.ChildNodes)
                {
                    if (n.NodeType == XmlNodeType.Element)
                    {
                        acl.Add(AclItem.Create(n));
                    }
                }
            }
            this.AccessControlList = acl;
            return true;
        }

        public void Update(Domain d)
        {
            this.Id = d.Id;
            this.Status = d.Status;
            this.Enabled = d.Enabled;
            this.Default = d.Default;
            this.Created = d.Created;
            this.ServerId = d.ServerId;
            this.ServerOption = d.ServerOption;
            this.Flags = d.Flags;
            this.Culture = d.Culture;
            this.Checksum = d.Checksum;
            this.HasAcl = d.HasAcl;
            this.Location = d.Location;
            this.AccessControlList = d.AccessControlList;
        }

        public override string ToString()
        {
            return string.Format("{0}[{1}]", this.Name, this.Status);
        }
    }
}
