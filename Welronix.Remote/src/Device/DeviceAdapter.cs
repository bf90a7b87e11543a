/*
 * Describes a network adapter by name, MAC and IPv4 settings and moves those fields to and from
 * XML attributes. Equals compares all six text fields, and GetHashCode is built to agree with it.
 * Update merges address settings from another adapter and reports whether anything changed. The
 * storage id is carried by the constructors, the property and Clone but is neither written to nor
 * read from XML, so an adapter built from XML keeps storage id 0.
 */
using System;
using System.Xml;

using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Device
{
    /// <summary>
    /// Representation of a physical network adapter
    /// </summary>
    public class DeviceAdapter : IXmlReadWrite
    {
        public static string XMLNODENAME = "adapter";

        private long storageId;
        private string name;
        private string mac;
        private string ipv4;
        private string subnet;
        private string gateway;
        private string dns;

        public DeviceAdapter() { }

        public DeviceAdapter(long storageId, string name, string mac, string ipv4, string subnet, string gateway, string dns)
        {
            this.storageId = storageId;
            this.name = name;
            this.mac = mac;
            this.ipv4 = ipv4;
            this.subnet = subnet;
            this.gateway = gateway;
            this.dns = dns;
        }

        /// <summary>
        /// Throws when the element is not an adapter element, since XmlRead then returns false and
        /// sets nothing.
        /// </summary>
        public DeviceAdapter(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        #region properties
        public long StorageId { get { return storageId; } set { storageId = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Mac { get { return mac; } set { mac = value; } }
        public string IPv4 { get { return ipv4; } set { ipv4 = value; } }
        public string Subnet { get { return subnet; } set { subnet = value; } }
        public string Gateway { get { return gateway; } set { gateway = value; } }
        public string Dns { get { return dns; } set { dns = value; } }
        #endregion

        #region IXmlReadWrite
        public string XmlNodeName { get { return XMLNODENAME; } }

        /// <summary>
        /// Subnet and gateway are written under the shorter attribute names "sub" and "gw", which
        /// XmlRead expects back.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement ret = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, ret, "name", this.name);
            XmlHelper.AppendAttribute(doc, ret, "mac", this.mac);
            XmlHelper.AppendAttribute(doc, ret, "ipv4", this.ipv4);
            XmlHelper.AppendAttribute(doc, ret, "sub", this.subnet);
            XmlHelper.AppendAttribute(doc, ret, "gw", this.gateway);
            XmlHelper.AppendAttribute(doc, ret, "dns", this.dns);
            return ret;
        }

        public bool XmlRead(XmlNode node)
        {
            // Only the node name is lowercased, so "Adapter" matches; each missing attribute
            // becomes an empty string and storageId is left unchanged.
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                name = XmlHelper.GetAttribute(node, "name", "");
                mac = XmlHelper.GetAttribute(node, "mac", "");
                ipv4 = XmlHelper.GetAttribute(node, "ipv4", "");
                subnet = XmlHelper.GetAttribute(node, "sub", "");
                gateway = XmlHelper.GetAttribute(node, "gw", "");
                dns = XmlHelper.GetAttribute(node, "dns", "");
                return true;
            }
            return false;
        }
        #endregion

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Case-insensitive for the address fields, but case-sensitive for name. GetHashCode hashes
        /// the address fields case-insensitively, so equal adapters hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            DeviceAdapter a = obj as DeviceAdapter;

            if (a != null
                && StringUtil.IsEqual(mac, a.mac, true) 
                && StringUtil.IsEqual(ipv4, a.ipv4, true)
                && StringUtil.IsEqual(subnet, a.subnet, true)
                && StringUtil.IsEqual(gateway, a.gateway, true)
                && StringUtil.IsEqual(dns, a.dns, true)
                && StringUtil.IsEqual(name, a.name, false))
            {
                return true; 
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            StringComparer ci = StringComparer.OrdinalIgnoreCase;
            // Adds six string hashes, letting the sum wrap on overflow; name uses the ordinary
            // case-sensitive string hash to match the case-sensitive name test in Equals.
            return StringUtil.NotNull(name).GetHashCode() + ci.GetHashCode(StringUtil.NotNull(mac)) + ci.GetHashCode(StringUtil.NotNull(ipv4)) + ci.GetHashCode(StringUtil.NotNull(subnet)) + ci.GetHashCode(StringUtil.NotNull(gateway)) + ci.GetHashCode(StringUtil.NotNull(dns));
        }

        /// <summary>
        /// Returns true when at least one field was overwritten; name and storageId are never
        /// changed here.
        /// </summary>
        public bool Update(DeviceAdapter obj)
        {
            bool ret = false;
            // The MAC is only taken when the incoming one has content, so an update without a MAC
            // keeps the known one; for example current mac "AA" with incoming mac "" and a new
            // ipv4 keeps "AA" and returns true.
            if (StringUtil.HasContent(obj.mac) && !StringUtil.IsEqual(mac, obj.mac))
            {
                mac = obj.mac;
                ret = true;
            }
            // Unlike the MAC, the remaining address fields are copied even when the incoming value
            // is empty.
            if (!StringUtil.IsEqual(ipv4, obj.ipv4))
            {
                ipv4 = obj.ipv4;
                ret = true;
            }
            if (!StringUtil.IsEqual(subnet, obj.subnet))
            {
                subnet = obj.subnet;
                ret = true;
            }
            if (!StringUtil.IsEqual(gateway, obj.gateway))
            {
                gateway = obj.gateway;
                ret = true;
            }
            if (!StringUtil.IsEqual(dns, obj.dns))
            {
                dns = obj.dns;
                ret = true;
            }
            return ret;
        }

        #region ICloneable
        /// <summary>
        /// Copies every field including storageId; the strings are immutable, so sharing them does
        /// not link the two adapters.
        /// </summary>
        public object Clone()
        {
            return new DeviceAdapter(storageId, name, mac, ipv4, subnet, gateway, dns);
        }
        #endregion

    }
}
