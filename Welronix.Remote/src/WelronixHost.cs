using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// A host a client can be reached on: its name, address, port, the real (local) address behind
    /// it, the kind of connection and its security mode. Travels inside a Session and in the login.
    /// </summary>
    [Serializable]
    public class WelronixHost : IXmlReadWrite, ICloneable
    {
        public static string XMLNODENAME = "host";

        public WelronixHost(string name, string address, int port, string realAddress, int realPort, HostType hostType, SecurityMode mode)
        {
            this.Name = name;
            this.Address = address;
            this.Port = port;
            this.RealAddress = realAddress;
            this.RealPort = realPort;
            this.HostType = hostType;
            this.SecurityMode = mode;
        }

        public WelronixHost(XmlNode node)
        {
            if (node == null || !this.XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string RealAddress { get; set; }
        public int RealPort { get; set; }
        public HostType HostType { get; set; }
        public SecurityMode SecurityMode { get; set; }

        public override string ToString()
        {
            return string.Format("{0}[{1}:{2}]", this.Name, this.Address, this.Port);
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public string XmlNodeName { get { return XMLNODENAME; } }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "name", this.Name);
            XmlHelper.AppendAttribute(doc, node, "address", this.Address);
            XmlHelper.AppendAttribute(doc, node, "port", this.Port);
            XmlHelper.AppendAttribute(doc, node, "raddress", this.RealAddress);
            XmlHelper.AppendAttribute(doc, node, "rport", this.RealPort);
            XmlHelper.AppendAttribute(doc, node, "type", this.HostType.ToString());
            XmlHelper.AppendAttribute(doc, node, "mode", this.SecurityMode.ToString());
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            if (!node.Name.Equals(XMLNODENAME))
            {
                return false;
            }
            this.Name = XmlHelper.GetAttribute(node, "name");
            this.Address = XmlHelper.GetAttribute(node, "address");
            this.Port = XmlHelper.GetAttributeAsInt(node, "port", 0);
            this.RealAddress = XmlHelper.GetAttribute(node, "raddress");
            this.RealPort = XmlHelper.GetAttributeAsInt(node, "rport", 0);
            this.HostType = XmlHelper.GetAttributeAsEnum<HostType>(node, "type", HostType.Unknown);
            this.SecurityMode = XmlHelper.GetAttributeAsEnum<SecurityMode>(node, "mode", SecurityMode.None);
            return true;
        }
    }
}
