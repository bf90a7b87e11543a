/*
 * Holds one task notice with an id, domain, message, type and created and expiry times. Clone
 * copies it field by field. XmlWrite emits a taskinfo element with the message as a child element
 * and the other values as attributes. XmlRead takes the same layout back, passing a fallback for
 * each value.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class TaskInfo : ICloneable, IXmlReadWrite
    {
        /// <summary>
        /// An instance field, not static; XmlNodeName returns it for both writing and reading.
        /// </summary>
        public string XMLNODENAME = "taskinfo";

        public long Id { get; set; }
        public DateTime Created { get; set; }
        public string Domain { get; set; }
        public string Message { get; set; }
        public TaskInfoType InfoType { get; set; }
        public DateTime Expires { get; set; }

        #region Implementation of ICloneable

        /// <summary>
        /// Every property is a string or a value type, so the copy shares no changeable state with
        /// the source.
        /// </summary>
        public object Clone()
        {
            return new TaskInfo
            {
                Id = Id,
                Created = Created,
                Domain = Domain,
                Message = Message,
                InfoType = InfoType,
                Expires = Expires
            };
        }

        #endregion

        #region Implementation of IXmlReadWrite

        public string XmlNodeName => XMLNODENAME;

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            var element = doc.CreateElement(XmlNodeName);

            XmlHelper.AppendAttribute(doc, element, "id", Id);
            XmlHelper.AppendAttribute(doc, element, "created", Created);
            XmlHelper.AppendAttribute(doc, element, "domain", StringUtil.NotNull(Domain));
            XmlHelper.AppendAttribute(doc, element, "infotype", InfoType.ToString());
            XmlHelper.AppendAttribute(doc, element, "expires", Expires);

            XmlHelper.AppendElementInnerText(doc, element, "message", StringUtil.NotNull(Message));

            return element;
        }

        public bool XmlRead(XmlNode node)
        {
            // The incoming name is lower-cased before the compare; a different element returns
            // false and leaves every property unchanged.
            if (node.Name.ToLower().Equals(XmlNodeName))
            {
                // The fallbacks passed here are 0 for Id, DateTime.MinValue for both dates, empty
                // text for Domain and Normal for InfoType.
                Id =  XmlHelper.GetAttributeAsLong(node, "id", 0L);
                Created = XmlHelper.GetAttributeAsDateTime(node, "created", DateTime.MinValue);
                Domain = XmlHelper.GetAttribute(node, "domain", "");
                InfoType = XmlHelper.GetAttributeAsEnum<TaskInfoType>(node, "infotype", TaskInfoType.Normal);
                Expires = XmlHelper.GetAttributeAsDateTime(node, "expires", DateTime.MinValue);

                // The fallback "XML ERROR" becomes the message text passed for a missing message
                // element.
                Message = XmlHelper.GetElementInnerText(node, "message", "XML ERROR");

                return true;
            }
            return false;
        }

        #endregion
    }
}
