/*
 * Holds id, domain, user id, creator, type and severity values plus the action flags inherited
 * from NotificationBase, and converts them to and from a "notificationfilter" XML element whose
 * child elements mirror the properties. Unlike Notification, XmlRead matches the element name
 * case-sensitively and passes Domain through StringUtil.NotNull.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Notifications
{
    [DataContract]
	public class NotificationFilter : NotificationBase, IXmlReadWrite
	{
		public static string XMLNODENAME = "notificationfilter";

        public NotificationFilter()
		{
		}

        /// <summary>
        /// Throws when the node is not a notificationfilter element, so an instance built this way
        /// has always been filled from XML.
        /// </summary>
        public NotificationFilter(XmlNode node)
        {
            if (!this.XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }

        [DataMember]
        public String Id { get; set; }
        [DataMember]
        public String Domain { get; set; }
        [DataMember]
        public String UserId { get; set; }
        [DataMember]
        public String Creator { get; set; }
        [DataMember]
		public string Type { get; set; }
        [DataMember]
        public SeverityLevel SeverityLevels { get; set; } = SeverityLevel.All;

        public override String ToString()
        {
            return ClassUtil.GetKeyValuesString(typeof(NotificationFilter), this);
        }
        #region IXmlReadWrite Members
	    public string XmlNodeName
	    {
	        get{ return XMLNODENAME; }
	    }
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement n = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendElementInnerText(doc, n, "id", this.Id);
            XmlHelper.AppendElementInnerText(doc, n, "domain", this.Domain);
            XmlHelper.AppendElementInnerText(doc, n, "userid", this.UserId);
            XmlHelper.AppendElementInnerText(doc, n, "creator", this.Creator);
            XmlHelper.AppendElementInnerText(doc, n, "type", this.Type);
            // Written under the element name severitylevel, the same element name Notification
            // uses for its single level.
            XmlHelper.AppendElementInnerText(doc, n, "severitylevel", this.SeverityLevels.ToString());
            lock (_actions)
                NotificationBase.WriteActions(_actions, doc, n);
        	return n;
        }
        public bool XmlRead(XmlNode node)
        {
            // This is an exact, case-sensitive match. A differently cased name returns false and
            // leaves every field unchanged.
            if(node.Name.Equals(this.XmlNodeName))
            {
                this.Id = XmlHelper.GetElementInnerText(node, "id");
                this.Domain = StringUtil.NotNull(XmlHelper.GetElementInnerText(node, "domain"));
                this.UserId = XmlHelper.GetElementInnerText(node, "userid");
                this.Creator = XmlHelper.GetElementInnerText(node, "creator");
                this.Type = XmlHelper.GetElementInnerText(node, "type");
                this.SeverityLevels = XmlHelper.GetElementInnerTextAsEnum(node, "severitylevel", SeverityLevel.All);
                // Replaces the whole action list under the lock, so actions absent from the XML
                // are removed.
                lock (_actions)
                {
                    this._actions.Clear();
                    this._actions.AddRange(NotificationBase.ReadActions(node));
                }
                return true;
            }
            return false;
        }
        #endregion
	}

}
