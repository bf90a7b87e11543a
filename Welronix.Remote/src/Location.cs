using System;
using System.Globalization;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// A position: latitude, longitude, accuracy (metres) and the time it was retrieved (local file
    /// time). A subclass writes its own element and lets this class add the position attributes to it.
    /// </summary>
    public abstract class Location : IXmlReadWrite
    {
        protected double latitude;
        protected double longitude;
        protected double accuracy;
        protected long retrieved;

        /// <summary>
        /// True once a position is held (0,0 counts as none).
        /// </summary>
        public bool HasCoordinates
        {
            get { return latitude != 0 || longitude != 0; }
        }

        public abstract string XmlNodeName { get; }

        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement element = doc.CreateElement(XmlNodeName);
            XmlWrite(doc, element);
            return element;
        }

        /// <summary>
        /// Adds the position attributes to the given element.
        /// </summary>
        public void XmlWrite(XmlDocument doc, XmlElement element)
        {
            XmlHelper.AppendAttribute(doc, element, "lat", latitude.ToString("R", CultureInfo.InvariantCulture));
            XmlHelper.AppendAttribute(doc, element, "lon", longitude.ToString("R", CultureInfo.InvariantCulture));
            XmlHelper.AppendAttribute(doc, element, "acc", accuracy.ToString("R", CultureInfo.InvariantCulture));
            XmlHelper.AppendAttribute(doc, element, "retrieved", retrieved);
        }

        /// <summary>
        /// Reads the position attributes; missing ones keep the current values.
        /// </summary>
        public virtual bool XmlRead(XmlNode node)
        {
            latitude = XmlHelper.GetAttributeAsDouble(node, "lat", latitude);
            longitude = XmlHelper.GetAttributeAsDouble(node, "lon", longitude);
            accuracy = XmlHelper.GetAttributeAsDouble(node, "acc", accuracy);
            retrieved = XmlHelper.GetAttributeAsLong(node, "retrieved", retrieved);
            return true;
        }
    }
}
