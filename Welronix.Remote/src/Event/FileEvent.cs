/*
 * Describes a file event: its group, event kind, node id, path, node name, domain, node attributes
 * and a checksum. An event can be built directly, read from XML attributes, or restored through
 * .NET serialization. The direct constructor sets the group to File, while the XML and
 * serialization paths restore whichever group was stored. XML writes enum values by name and reads
 * them back with Enum.Parse, and the serialization pair stores them as numbers. The checksum
 * travels in XML but is not among the serialized values.
 */
using System;
using System.Xml;
using System.Runtime.Serialization;
using System.Security.Permissions;

using Welronix.Xml;

namespace Welronix.Remote.Event
{
    [Serializable]
    public class FileEvent : ISerializable, IEvent, IXmlReadWrite
    {
        protected Welronix.Remote.Event.EventGroup eventGroup;
        protected FileEvents eventId;

        public static readonly string XMLNODENAME = "fileevent";

        private string nodeId;
        private string path;
        private string nodeName;
        private string domain;
        private uint checksum;
        private Welronix.Remote.NodeAttribute nodeAttributes;

        public FileEvent(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// Reads the same keys and value types GetObjectData writes; checksum is not among them, so
        /// it stays 0 after deserialization.
        /// </summary>
        protected FileEvent(SerializationInfo info, StreamingContext context)
        {
            this.eventId = (FileEvents)info.GetUInt32("event");
            this.eventGroup = (EventGroup)info.GetUInt32("group");

            this.nodeId = info.GetString("nodeid");
            this.path = info.GetString("path");
            this.nodeName = info.GetString("nodename");
            this.domain = info.GetString("domain");

            this.nodeAttributes = (Welronix.Remote.NodeAttribute)info.GetInt32("nattrib");
        }

        /// <summary>
        /// The attribute makes callers need the serialization formatter permission before data is
        /// extracted.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("event", (uint)this.eventId);
            info.AddValue("group", (uint)this.eventGroup);

            info.AddValue("nodeid", this.nodeId);
            info.AddValue("path", this.path);
            info.AddValue("nodename", this.nodeName);
            info.AddValue("domain", this.domain);

            info.AddValue("nattrib", (int)this.nodeAttributes);
        }

        public FileEvent(FileEvents eventId, string domain, string path, string nodeName, string nodeId, Welronix.Remote.NodeAttribute nattrib, uint checksum)
        {
            this.eventGroup = EventGroup.File;
            this.eventId = eventId;
            this.path = path;
            this.nodeId = nodeId;
            this.nodeName = nodeName;
            this.domain = domain;
            this.nodeAttributes = nattrib;
            this.checksum = checksum;
        }

        public override string ToString()
        {
            return EventName + " -> " + Description;
        }

        public string Description { get { return String.Format("Id:{0} Name:{1} Path:{2}", nodeId, nodeName, path); } }
        public FileEvents Event { get { return eventId; } set { eventId = value; } }
        /// <summary>
        /// Numeric view of the same field as Event, so setting either one changes both.
        /// </summary>
        public uint EventId { get { return (uint)eventId; } set { eventId = (FileEvents)value; } }
        public Welronix.Remote.NodeAttribute NodeAttribute { get { return nodeAttributes; } set { nodeAttributes = value; } }
        public uint Checksum { get { return checksum; } set { checksum = value; } }
        public string EventName { get { return eventId.ToString(); } }
        public EventGroup EventGroup { get { return eventGroup; } set { eventGroup = value; } }
        public string Domain { get { return domain; } set { domain = value; } }
        public string NodeId { get { return nodeId; } set { nodeId = value; } }
        public string NodeName { get { return nodeName; } set { nodeName = value; } }
        public string Path { get { return path; } set { path = value; } }

        #region IXmlReadWrite
        public System.Xml.XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "egroup", this.eventGroup.ToString());
            XmlHelper.AppendAttribute(doc, node, "eid", this.eventId.ToString());
            XmlHelper.AppendAttribute(doc, node, "nodeid", this.nodeId);
            XmlHelper.AppendAttribute(doc, node, "path", this.path);
            XmlHelper.AppendAttribute(doc, node, "nodename", this.nodeName);
            XmlHelper.AppendAttribute(doc, node, "checksum", this.checksum.ToString());
            XmlHelper.AppendAttribute(doc, node, "nattrib", this.nodeAttributes.ToString());
            XmlHelper.AppendAttribute(doc, node, "domain", this.domain);
            return node;
        }

        public string XmlNodeName { get { return XMLNODENAME; } }
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                // Enum.Parse is case-sensitive here, and an unrecognised group or event name
                // throws instead of making XmlRead return false.
                this.eventGroup = (EventGroup)Enum.Parse(typeof(EventGroup), XmlHelper.GetAttribute(node, "egroup"));
                this.eventId = (FileEvents)Enum.Parse(typeof(FileEvents), XmlHelper.GetAttribute(node, "eid"));
                this.nodeId = XmlHelper.GetAttribute(node, "nodeid");
                this.path = XmlHelper.GetAttribute(node, "path");
                this.nodeName = XmlHelper.GetAttribute(node, "nodename");
                // A missing checksum defaults to "0", while a non-numeric value makes uint.Parse
                // throw.
                this.checksum = uint.Parse(XmlHelper.GetAttribute(node, "checksum", "0"));
                // Unlike the group and event, the node attributes are parsed ignoring case and
                // default to None when the attribute is absent.
                this.nodeAttributes = (Welronix.Remote.NodeAttribute)Enum.Parse(typeof(Welronix.Remote.NodeAttribute), 
                    XmlHelper.GetAttribute(node, "nattrib", Welronix.Remote.NodeAttribute.None.ToString()), true);
                this.domain = XmlHelper.GetAttribute(node, "domain");
                return true;
            }

            return false;
        }
        #endregion

    }
}
