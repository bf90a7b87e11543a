/*
 * Describes a device plugin by identity, version, file and type, and converts it to and from a
 * plugin XML element. Equality and hashing use only id, version and type, so two plugins that
 * differ only in name, file or description count as equal. Clone builds a new instance from all
 * seven fields.
 */
using System;
using System.Xml;

namespace Welronix.Remote.Device
{
    public class DevicePlugin : Welronix.Xml.IXmlReadWrite, ICloneable
    {
        private int storageId;
        private string id;
        private string version;
        private string description;
        private string filename;
        private string name;
        private PluginType t;

        public DevicePlugin()
        {
        }

        public DevicePlugin(int storageId, string id, string version, string description, string filename, string name, PluginType t)
        {
            this.storageId = storageId;
            this.id = id;
            this.version = version;
            this.description = description;
            this.filename = filename;
            this.name = name;
            this.t = t;
        }

        public DevicePlugin(XmlNode node)
        {
            if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }

        public string Id { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Version { get { return version; } set { version = value; } }
        public string Description { get { return description; } set { description = value; } }
        public int StorageId { get { return storageId; } set { storageId = value; } }
        public string Filename { get { return filename; } set { filename = value; } }

        public PluginType PluginType { get { return t; } set { t = value; } }


        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return "plugin"; }
        }

        public XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            XmlElement thisNode = doc.CreateElement(XmlNodeName);
            Welronix.Xml.XmlHelper.AppendAttribute(doc, thisNode, "id", id);
            Welronix.Xml.XmlHelper.AppendAttribute(doc, thisNode, "version", version);
            Welronix.Xml.XmlHelper.AppendAttribute(doc, thisNode, "desc", description);
            Welronix.Xml.XmlHelper.AppendAttribute(doc, thisNode, "filename", filename);
            // A null name is left out of the XML. XmlRead then yields an empty string, so a round
            // trip turns null into empty.
            if (name != null)
            {
                Welronix.Xml.XmlHelper.AppendAttribute(doc, thisNode, "name", name);
            }
            Welronix.Xml.XmlHelper.AppendAttribute(doc, thisNode, "type", t.ToString());
            return thisNode;
        }

        public bool XmlRead(XmlNode node)
        {
            // The node name is matched in any letter case, and a false result leaves every field
            // unchanged.
            if (node.Name.ToLower().Equals(this.XmlNodeName))
            {
                id = Welronix.Xml.XmlHelper.GetAttribute(node, "id");
                version = Welronix.Xml.XmlHelper.GetAttribute(node, "version");
                description = Welronix.Xml.XmlHelper.GetAttribute(node, "desc");
                filename = Welronix.Xml.XmlHelper.GetAttribute(node, "filename");
                name = Welronix.Xml.XmlHelper.GetAttribute(node, "name", "");
                // A missing type attribute falls back to unknown, while a value that names no
                // PluginType member makes Enum.Parse throw.
                t = (PluginType)Enum.Parse(typeof(PluginType), Welronix.Xml.XmlHelper.GetAttribute(node, "type", Welronix.Remote.Device.PluginType.unknown.ToString()));
                return true;
            }
            return false;
        }

        #endregion

        public override string ToString()
        {
            return String.Format("{0}({1} file={2} ver={3} desc={4} id={5}", name == null ? "NONAME" : name, t.ToString(), filename, version, description, id);
        }

        public override bool Equals(Object obj)
        {
            DevicePlugin dp = obj as DevicePlugin;
            if (dp == null) return false;
            // Any object that is not a DevicePlugin, including null, is unequal.
            return this.Equals(dp.id, dp.version, dp.PluginType);
        }

        public bool Equals(string id, string version, PluginType t)
        {
            // Object.Equals treats two nulls as equal, so plugins with null ids or versions can
            // still match.
            if (Object.Equals(id, this.id) && Object.Equals(version, this.version) && t == this.t) return true;
            else return false;
        }

        /// <summary>
        /// Sums the hash codes of id, version and the type name, the same three fields Equals uses.
        /// A null string adds nothing, so equal plugins always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int retval = 0;
            if (id != null) retval += id.GetHashCode();
            if (version != null) retval += version.GetHashCode();
            retval += t.ToString().GetHashCode();
            return retval;
        }

        #region ICloneable Members

        /// <summary>
        /// Strings are immutable, so sharing them with the copy is enough for an independent clone.
        /// </summary>
        public object Clone()
        {
            return new DevicePlugin(storageId, id, version, description, filename, name, t);
        }

        #endregion
    }
}
