/*
 * Holds one notification as plain properties plus the action flags kept by NotificationBase, and
 * converts it to and from a "notification" XML element as well as a DataContract form. XmlWrite
 * emits one child element per field, with timestamps as Windows file-time tick counts, and then
 * appends the action list. XmlRead expects the same layout and overwrites every field and the
 * whole action list. The node constructor runs XmlRead and throws when the element name does not
 * match. Both XML methods touch the action list only while holding its lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Collection;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Notifications
{
    [DataContract]
	public class Notification : NotificationBase, INotification, IXmlReadWrite, ICloneable
	{
        /// <summary>
        /// Element name used by XmlWrite and checked by XmlRead. XmlRead lower-cases the incoming
        /// name before comparing, so this value must stay lower-case or no read will succeed.
        /// </summary>
        public static string XMLNODENAME = "notification";
		
        public Notification()
		{
		}

        /// <summary>
        /// Throws rather than returning an unfilled object when the node is not a notification
        /// element.
        /// </summary>
        public Notification(XmlNode node)
        {
            if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }
        public override string ToString()
        {
            // Id is appended as is, while the other parts go through StringUtil.NotNull. The
            // layout is Id@Domain[Creator]-Type-Subject, so id "7", domain "d", creator "c", type
            // "t" and subject "s" give "7@d[c]-t-s".
            return this.Id + "@" + StringUtil.NotNull(this.Domain) + "[" + StringUtil.NotNull(this.Creator) + "]-" +  StringUtil.NotNull(this.Type) + "-" + StringUtil.NotNull(this.Subject);
        }
        [DataMember]
        public DateTime Expires { get; set; } = DateTime.MaxValue;
        [DataMember]
        public SeverityLevel SeverityLevel { get; set; } = SeverityLevel.Minor;

        /// <summary>
        /// Neither a DataMember nor written to XML, so it is carried over only by Clone and not by
        /// serialization or an XML round trip.
        /// </summary>
        public long StorageId { get; set; }

	    #region INotification Members

        [DataMember]
        public String Domain { get; set; }
        [DataMember]
        public String Creator { get; set; }
        [DataMember]
        public String Id { get; set; }
        [DataMember]
        public DateTime Created { get; set; }
        [DataMember]
        public DateTime Modified { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Backed by the Read entry in the action list. Reading gives false when no Read entry
        /// exists, and setting adds that entry or updates it.
        /// </summary>
        public bool IsRead
        {
            get
            {
                return GetAction(NotificationAction.Read);
            }
            set
            {
                SetAction(NotificationAction.Read, value);
            }
        }

	    #endregion
	    #region IXmlReadWrite Members

        public String XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
        	XmlNode n = doc.CreateElement(this.XmlNodeName);
            
            XmlHelper.AppendElementInnerText(doc, n, "domain", Domain);
            XmlHelper.AppendElementInnerText(doc, n, "id", Id);
            XmlHelper.AppendElementInnerText(doc, n, "creator", StringUtil.NotNull(Creator)); 
            // Timestamps are stored as the decimal string of ToFileTimeUtc, which XmlRead turns
            // back into a DateTime with FromFileTimeUtc.
            XmlHelper.AppendElementInnerText(doc, n, "created", Created.ToFileTimeUtc().ToString()); 
            XmlHelper.AppendElementInnerText(doc, n, "modified", Modified.ToFileTimeUtc().ToString());
            XmlHelper.AppendElementInnerText(doc, n, "expires", Expires.ToFileTimeUtc().ToString()); 
            XmlHelper.AppendElementInnerText(doc, n, "type", Type);
            XmlHelper.AppendElementInnerText(doc, n, "subject", StringUtil.NotNull(Subject)); 
            XmlHelper.AppendElementInnerText(doc, n, "description", StringUtil.NotNull(Description)); 
            XmlHelper.AppendElementInnerText(doc, n, "severitylevel", SeverityLevel.ToString());
            // Taking the lock keeps SetAction on another thread from changing the list while
            // WriteActions enumerates it.
            lock(_actions)
            	NotificationBase.WriteActions(_actions, doc, n);// write nothing if no actions were defined

        	return n;
        }

        public bool XmlRead(XmlNode node)
        {
            // Because the name is lower-cased first, "Notification" is also accepted. A mismatch
            // returns false before any field is touched.
            if (!node.Name.ToLower().Equals(this.XmlNodeName))
                return false;

            Domain = XmlHelper.GetElementInnerText(node, "domain");
            Id = XmlHelper.GetElementInnerText(node, "id"); 
            Creator = XmlHelper.GetElementInnerText(node, "creator"); 
            // The last argument is the fallback tick count, and 0 maps to the start of the
            // file-time range.
            Created = DateTime.FromFileTimeUtc(XmlHelper.GetElementInnerTextAsLong(node, "created", 0));
            Modified = DateTime.FromFileTimeUtc(XmlHelper.GetElementInnerTextAsLong(node, "modified", 0));
            Expires = DateTime.FromFileTimeUtc(XmlHelper.GetElementInnerTextAsLong(node, "expires", 0));
            Type = XmlHelper.GetElementInnerText(node, "type");
            Subject = XmlHelper.GetElementInnerText(node, "subject");
            Description = XmlHelper.GetElementInnerText(node, "description");
            // Falls back to Minor, the same default the property initializer uses.
            SeverityLevel = XmlHelper.GetElementInnerTextAsEnum(node, "severitylevel", SeverityLevel.Minor);
            lock (_actions)
            {
                // Clearing first makes the read a full replacement, so actions on this instance
                // that the XML does not list are dropped.
                _actions.Clear();
                _actions.AddRange(NotificationBase.ReadActions(node)); // If there were no actions defined, it will clear the ActionDefinitions value without throwing an exception
            }

            return true;
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Copies every field, StorageId included. The actions pass through the Actions setter of
        /// the new object, which fills that object's own list.
        /// </summary>
        public Object Clone()
        {
            return new Notification
            {
                StorageId = this.StorageId,
                Domain = Domain,
                Id = Id,
                Creator = Creator,
                Created = Created,
                Modified = Modified,
                Expires = Expires,
                Type = Type,
                Subject = Subject,
                Description = Description,
                SeverityLevel = SeverityLevel,
                Actions = _actions
            };
        }

        #endregion
    }
}
