using System;
using System.Xml;
using Welronix.Remote.Session;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// A service of the system (gateway, messaging, ...) as the server lists it in its systeminfo
    /// message, with the external hosts it is reached on.
    /// </summary>
    public class SystemService
    {
        public static string XMLNODENAME = "systemservice";

        public SystemService(XmlNode node)
        {
            this.Name = XmlHelper.GetAttribute(node, "name", "");
            this.ClientType = XmlHelper.GetAttributeAsEnum<ClientType>(node, "ct", ClientType.Unknown);
            this.Domain = XmlHelper.GetAttribute(node, "domain", "");
            XmlNodeList hosts = node.SelectNodes(WelronixHost.XMLNODENAME);
            this.ExHosts = new WelronixHost[hosts.Count];
            for (int i = 0; i < hosts.Count; i++)
            {
                this.ExHosts[i] = new WelronixHost(hosts[i]);
            }
        }

        public string Name { get; private set; }

        public ClientType ClientType { get; private set; }

        public string Domain { get; private set; }

        public WelronixHost[] ExHosts { get; private set; }

        public string UniqueName
        {
            get { return string.Format("{0}#{1}", this.ClientType, this.Name); }
        }
    }
}
