/*
 * Describes a Windows push notification: channel URI, binary payload, delivery flags, tag, group,
 * deletion pattern, time to live and notification type. XmlWrite writes it as a
 * windowsnotificationmessage element, and XmlRead or CreateInstance reads it back; the payload
 * travels as Base64 text. NotificationType has a private setter that only the constructor and
 * XmlRead use, so a message built in code is always Raw.
 */
using System;
using System.Xml;

namespace Welronix.Remote.Messaging
{
    public class WindowsNotificationMessage : Welronix.Remote.Messaging.IWindowsNotificationMessage, IMessageType, Welronix.Xml.IXmlReadWrite
    {
        /// <summary>
        /// The channel uri for notification destination.
        /// </summary>
        public string ChannelUri { get; set; }

        /// <summary>
        /// The notification payload in xml if valid.  Otherwise, binary bytes. 
        /// </summary>
        public byte[] Payload { get; set; }
        /// <summary>
        /// Specifies if connection status is requested.  Default is false.
        /// </summary>
        public bool RequestConnectionStatus { get; set; }
        /// <summary>
        /// Specifies if should suppress notification cache. Default is false.
        /// </summary>
        public bool SuppressCache { get; set; }
        /// <summary>
        /// Specifies if should suppress toast popup.  Default is false.
        /// </summary>
        public bool SuppressPopup { get; set; }
        /// <summary>
        /// The unique tag for notification.  If specified, must be a valid integer.
        /// </summary>
        public string Tag { get; set; }
        /// <summary>
        /// The group for notification.  Either a tag or group must be specified to uniquely identify notification. 
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// The pattern applied on asterisk (*) of tag' property.
        /// If specified, will use this as deletion pattern on tag instead of the literal supplied for given tag.
        /// </summary>
        public string DeleteMatchPattern { get; set; }
        /// <summary>
        /// The time to live for notification in seconds. Default -1.
        /// </summary>
        public int TimeToLive { get; set; }
        /// <summary>
        /// The notification type. Default is Raw. (see WindowsNotificationType)
        /// </summary>
        public WindowsNotificationType NotificationType { get; private set; }

        public WindowsNotificationMessage()
        {
            this.ChannelUri = null;
            this.Payload = null;
            this.RequestConnectionStatus = false;
            this.SuppressCache = false;
            this.SuppressPopup = false;
            this.Tag = null;
            this.Group = null;
            this.DeleteMatchPattern = null;
            // -1 is the default time to live, written and read like any other value.
            this.TimeToLive = -1;
            this.NotificationType = WindowsNotificationType.Raw;
        }

        public WindowsNotificationMessage(string channelUri)
            : this()
        {
            this.ChannelUri = channelUri;
        }

        public WindowsNotificationMessage(string channelUri, byte[] payload)
            : this(channelUri)
        {
            this.Payload = payload;
        }

        /// <summary>
        /// Writes into a scratch XmlDocument with the Restore write type and returns only the
        /// element's markup.
        /// </summary>
        public string XmlWrite()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = this.XmlWrite(doc, Welronix.Xml.XmlWriteType.Restore);
            return node.OuterXml;
        }

        /// <summary>
        /// Returns null when XmlRead throws, for example on invalid Base64 in data or a non-numeric
        /// ttl. A node with the wrong name or no children gives the message with its default
        /// values.
        /// </summary>
        public static WindowsNotificationMessage CreateInstance(System.Xml.XmlNode node)
        {
            WindowsNotificationMessage message = null;
            message = new WindowsNotificationMessage();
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
                return Messaging.MessageType.WindowsNotification;
            }
        }

        public static string XMLNODENAME = "windowsnotificationmessage";

        public string XmlNodeName { get { return WindowsNotificationMessage.XMLNODENAME; } }

        /// <summary>
        /// wt is not used. The enum name and the booleans are lowercased, so Toast becomes "toast"
        /// and true becomes "true". Tag, group, deletematchpattern and data are left out when empty
        /// or null, so an empty tag or payload comes back as null when read into a new instance.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            XmlElement root = doc.CreateElement(this.XmlNodeName);
            
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "channeluri", this.ChannelUri);

            // These lowercase names are exactly the strings the wnstype switch in XmlRead matches.
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "wnstype", this.NotificationType.ToString().ToLower());

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "ttl", System.Convert.ToString(this.TimeToLive));

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "connectionstatus", System.Convert.ToString(this.RequestConnectionStatus).ToLower());

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "suppresscache", System.Convert.ToString(this.SuppressCache).ToLower());

            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "suppresspopup", System.Convert.ToString(this.SuppressPopup).ToLower());

            if (!string.IsNullOrEmpty(this.Tag))
            {
                Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "tag", this.Tag);
            }

            if (!string.IsNullOrEmpty(this.Group))
            {
                Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "group", this.Group);
            }

            if (!string.IsNullOrEmpty(this.DeleteMatchPattern))
            {
                Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "deletematchpattern", this.DeleteMatchPattern);
            }

            if (this.Payload != null && this.Payload.Length != 0)
            {
                // Bytes are stored as Base64 text; for example, the bytes 1, 2, 3 become "AQID".
                Welronix.Xml.XmlHelper.AppendElementInnerText(doc, root, "data", System.Convert.ToBase64String(this.Payload));
            }
            return root;
        }

        /// <summary>
        /// Matches element names case-sensitively, ignores unknown and non-element children, and
        /// leaves settings whose element is missing at their current values. It returns false only
        /// for a wrong element name or an element with no children.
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
                        case "channeluri":
                            this.ChannelUri = item.InnerText;
                            break;
                        case "wnstype":
                            // Only the four lowercase names are recognised. Any other text,
                            // including "Toast" with a capital letter, leaves the current type
                            // unchanged.
                            switch (item.InnerText)
                            {
                                case "badge":
                                    this.NotificationType = WindowsNotificationType.Badge;
                                    break;
                                case "tile":
                                    this.NotificationType = WindowsNotificationType.Tile;
                                    break;
                                case "toast":
                                    this.NotificationType = WindowsNotificationType.Toast;
                                    break;
                                case "raw":
                                    this.NotificationType = WindowsNotificationType.Raw;
                                    break;
                            }
                            break;
                        case "ttl":
                            this.TimeToLive = System.Convert.ToInt32(item.InnerText);
                            break;
                        case "connectionstatus":
                            // Convert.ToBoolean accepts "true" or "false" in any casing and throws
                            // FormatException on any other text.
                            this.RequestConnectionStatus = System.Convert.ToBoolean(item.InnerText);
                            break;
                        case "suppresscache":
                            this.SuppressCache = System.Convert.ToBoolean(item.InnerText);
                            break;
                        case "suppresspopup":
                            this.SuppressPopup = System.Convert.ToBoolean(item.InnerText);
                            break;
                        case "tag":
                            this.Tag = item.InnerText;
                            break;
                        case "group":
                            this.Group = item.InnerText;
                            break;
                        case "deletematchpattern":
                            this.DeleteMatchPattern = item.InnerText;
                            break;
                        case "data":
                            // FromBase64String throws FormatException on text that is not valid
                            // Base64; an empty element gives an empty array.
                            this.Payload = System.Convert.FromBase64String(item.InnerText);
                            break;
                    }
                }
            }
            return true;
        }
    } // class WindowsNotificationMessage
} // namespace Welronix.Remote.Messaging
