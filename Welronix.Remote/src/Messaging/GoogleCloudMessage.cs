/*
 * Describes a push message for Google Cloud Messaging: recipients, collapse key, delivery flags,
 * time to live and a string key/value payload. It is stored as XML: XmlWrite produces a
 * googlecloudmessage element with one child per setting plus a data element for the payload, and
 * XmlRead or CreateInstance rebuilds a message from such an element. The payload dictionary is
 * created lazily on the first access through Payload, so HasPayload can be checked without
 * creating it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welronix.Remote.Messaging
{
    public class GoogleCloudMessage : Welronix.Remote.Messaging.IGoogleCloudMessage, IMessageType, Welronix.Xml.IXmlReadWrite
    {
        /// <summary>
        /// For sending a single message up to 1000 registration ids in this 'To' field, delimited by a comma.
        /// For uploading messages to a topic, use this field for specifying topic in the form of /topics/{0}.
        /// </summary>
        public string To { get; set; }
        /// <summary>
        /// For uploading messages to be collapsed when message delivery is resumed.
        /// </summary>
        public string CollapseKey { get; set; }
        /// <summary>
        /// For delaying sending message until when the phone is awake.  Default is False.
        /// </summary>
        public bool DelayWhileIdle { get; set; }
        /// <summary>
        /// For requesting a delivery receipt.  Default is False.
        /// </summary>
        public bool RequestDeliveryReceipt { get; set; }
        /// <summary>
        /// For specifying how long (in seconds) message should be kept in GCM storage if the device is offline.
        /// Default is 28 days (which is max time allowed).
        /// </summary>
        public int TimeToLive { get; set; }
        /// <summary>
        /// Data payload.
        /// </summary>
        private Dictionary<String, String> payload;

        public GoogleCloudMessage()
        {
            this.To = "";
            // The default time to live is 28 days, which is 28 × 86,400 = 2,419,200 seconds.
            this.TimeToLive = 28 * (24 * 3600);
            this.RequestDeliveryReceipt = false;
            this.DelayWhileIdle = false;
            this.CollapseKey = null;
            this.payload = null;
        }

        public GoogleCloudMessage(string to)
            : this()
        {
            this.To = to;
        }

        public GoogleCloudMessage(string to, string collapseKey)
            : this(to)
        {
            this.CollapseKey = collapseKey;
        }

        /// <summary>
        /// True only when the dictionary exists and holds at least one entry. Unlike Payload, this
        /// does not create the dictionary.
        /// </summary>
        public bool HasPayload
        {
            get
            {
                return this.payload != null && this.payload.Count > 0;
            }
        }

        /// <summary>
        /// Creates an empty dictionary on first access, so it never returns null. Callers add
        /// entries to the returned dictionary directly.
        /// </summary>
        public Dictionary<String, String> Payload
        {
            get
            {
                if (this.payload == null)
                {
                    this.payload = new Dictionary<String, String>();
                }
                return this.payload;
            }
        }

        /// <summary>
        /// Writes into a scratch XmlDocument with the Restore write type and returns the element's
        /// markup as a string; the document itself is discarded.
        /// </summary>
        public string XmlWrite()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = this.XmlWrite(doc, Welronix.Xml.XmlWriteType.Restore);
            return node.OuterXml;
        }

        /// <summary>
        /// Returns null only when XmlRead throws, for example on a non-numeric ttl or a repeated
        /// payload key. When the node has the wrong name or no children, XmlRead just returns
        /// false, and this method returns the message with its default values.
        /// </summary>
        public static GoogleCloudMessage CreateInstance(System.Xml.XmlNode node)
        {
            GoogleCloudMessage message = null;
            message = new GoogleCloudMessage();
            try
            {
                message.XmlRead(node);
            }
            catch (Exception)
            {
                message = null;
            }
            return message;
        }

        public MessageType MessageType
        {
            get
            {
                return Messaging.MessageType.GoogleCloud;
            }
        }

        public static string XMLNODENAME = "googlecloudmessage";

        public string XmlNodeName { get { return GoogleCloudMessage.XMLNODENAME; } }

        /// <summary>
        /// wt is not used. A null To or CollapseKey is written as empty text, so a message read
        /// back has "" where the original had null. The data element appears only when the payload
        /// has entries, each written as an item element with key and value attributes.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            XmlElement root = doc.CreateElement(this.XmlNodeName);

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "to", this.To == null ? "" : this.To);

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "collapsekey", this.CollapseKey == null ? "" : this.CollapseKey);

            // The number is written with Convert.ToString and read back with Convert.ToInt32. The
            // two booleans below are written as "True" or "False", which Convert.ToBoolean reads
            // in any casing.
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "ttl", System.Convert.ToString(this.TimeToLive));

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "receipt", System.Convert.ToString(this.RequestDeliveryReceipt));

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "delay", System.Convert.ToString(this.DelayWhileIdle));

            if (this.HasPayload)
            {
                XmlElement data = doc.CreateElement("data");
                foreach (KeyValuePair<String, String> kv in this.Payload)
                {
                    XmlElement item = doc.CreateElement("item");
                    item.SetAttribute("key", kv.Key);
                    item.SetAttribute("value", kv.Value);
                    data.AppendChild(item);
                }
                root.AppendChild(data);
            }
            return root;
        }

        /// <summary>
        /// Matches element names case-sensitively and ignores unknown and non-element children.
        /// Settings whose element is missing keep their current values, so a reused instance can
        /// mix old and new data.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (!node.Name.Equals(this.XmlNodeName))
            {
                return false;
            }
            if (!node.HasChildNodes)
            {
                return false;
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement)
                {
                    XmlElement item = (XmlElement)child;
                    switch (item.Name)
                    {
                        case "to":
                            this.To = item.InnerText;
                            break;
                        case "collapsekey":
                            this.CollapseKey = item.InnerText;
                            break;
                        case "ttl":
                            // Convert.ToInt32 throws FormatException on non-numeric text, and the
                            // exception propagates to the caller.
                            this.TimeToLive = System.Convert.ToInt32(item.InnerText);
                            break;
                        case "receipt":
                            this.RequestDeliveryReceipt = System.Convert.ToBoolean(item.InnerText);
                            break;
                        case "delay":
                            this.DelayWhileIdle = System.Convert.ToBoolean(item.InnerText);
                            break;
                        case "data":
                            if (item.HasChildNodes)
                            {
                                // Any element child of data is read, not only item. Children with
                                // no key attribute are skipped, because GetAttribute returns ""
                                // when the attribute is missing.
                                foreach (XmlNode subItem in item.ChildNodes)
                                {
                                    if (subItem is XmlElement)
                                    {
                                        XmlElement subItemUp = (XmlElement)subItem;
                                        string key = subItemUp.GetAttribute("key");
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            string val = subItemUp.GetAttribute("value");
                                            if (val == null)
                                            {
                                                val = "";
                                            }
                                            // Dictionary.Add throws ArgumentException when a key
                                            // repeats, either within data or against entries
                                            // already in Payload.
                                            this.Payload.Add(key, val);
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            return true;
        }
    } // class GoogleCloudMessage
} // namespace Welronix.Remote.Messaging
