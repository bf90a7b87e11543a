using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// GPS position of a device (element gpsinfo).
    /// </summary>
    public class GPSInfo : Location, ICloneable
    {
        public const string XMLNODENAME = "gpsinfo";

        public GPSInfo(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        public override string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public override bool XmlRead(XmlNode node)
        {
            return node.Name.ToLower().Equals(XMLNODENAME) && base.XmlRead(node);
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
