/*
 * Holds a device user agent's name and storage id. Both values go through binary serialization via
 * ISerializable, while the XML form carries only the name.
 */
using System;
using System.Xml;
using Welronix.Xml;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Welronix.Remote.Device
{
    [Serializable]
    public class DeviceUserAgent : System.Runtime.Serialization.ISerializable, IXmlReadWrite
    {
        public static string XMLNODENAME = "useragent";

        private int storageId;

        /// <summary>
        /// Starts as an empty string, so the parameterless constructor yields a usable name.
        /// </summary>
        private string name = "";

        public DeviceUserAgent()
        { }

        public DeviceUserAgent(int storageId, string name)
        {
            this.storageId = storageId;
            this.name = name;
        }

        public DeviceUserAgent(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }
    
        /// <summary>
        /// Deserialization constructor: its keys "sid" and "name" must match the ones GetObjectData
        /// writes.
        /// </summary>
        protected DeviceUserAgent(SerializationInfo info, StreamingContext context)
        {
            this.storageId= info.GetInt32("sid");
            this.name = info.GetString("name");
        }

        /// <summary>
        /// Callers need the SerializationFormatter permission to pull the object's data out.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
  
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("sid", storageId);
            info.AddValue("name", name);
        }

        public int StorageId
        {
            get { return storageId; }
            set { storageId = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Only the name is written, so an instance rebuilt from this XML keeps storageId 0.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement root = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, root, "name", this.name);
            return root;
        }

        public bool XmlRead(XmlNode node) 
        {
            // The element name is compared lower-cased, so any casing of "useragent" is accepted.
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                this.name = XmlHelper.GetAttribute(node, "name");
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return name;
        }   
    }
}
