using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// A text note attached to a directory node, kept inside the node's notes element. Notes are
    /// told apart by their creation time (file time).
    /// </summary>
    public class Note : IXmlReadWrite, ICloneable
    {
        public static string XMLNODENAME = "note";

        private string id;
        private EntityType entityType;
        private string nodeId;
        private string text;
        private long created;

        /// <summary>
        /// A new note (the server gives it its id) is stamped with the current time.
        /// </summary>
        public Note(string id, EntityType entityType, string nodeId, string text)
        {
            this.id = id;
            this.entityType = entityType;
            this.nodeId = nodeId;
            this.text = text;
            this.created = DateTime.Now.ToFileTime();
        }

        public Note(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        public long Created
        {
            get { return created; }
        }

        public string NodeId
        {
            get { return nodeId; }
            set { nodeId = value; }
        }

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement n = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, n, "id", id ?? "");
            XmlHelper.AppendAttribute(doc, n, "nodeid", nodeId ?? "");
            XmlHelper.AppendAttribute(doc, n, "etype", entityType.ToString());
            XmlHelper.AppendAttribute(doc, n, "created", created);
            n.InnerText = text ?? "";
            return n;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                id = XmlHelper.GetAttribute(node, "id");
                nodeId = XmlHelper.GetAttribute(node, "nodeid");
                entityType = XmlHelper.GetAttributeAsEnum<EntityType>(node, "etype", EntityType.Unknown);
                created = XmlHelper.GetAttributeAsLong(node, "created", 0);
                text = node.InnerText;
                return true;
            }
            return false;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
