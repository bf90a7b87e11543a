using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Checksum;

namespace Welronix.Remote.Service
{
    /// <summary>
    /// Run schedule of a service: an interval in minutes and a start time of day.
    /// </summary>
    public class ServiceScheduleConfig : IXmlReadWrite
    {
        public static String XMLNODENAME = "scheduleconfig";

        /// <summary>
        /// Service Schedule Interval. If set to 30 service is executed every 30 minutes. If set to 60 service 
        /// is executed every hour. If set to 120 service is executed every two hours.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Hour when service schedule starts. Expressed as TimeSpan
        /// Examples: 01:00:00 means 1 am, 14:00:00 means 2pm, 14:15:00 starts at 2:15pm.
        /// </summary>
        public TimeSpan StartTime { get; set; }

        public ServiceScheduleConfig()
        {
            // 0 is the default interval before a service sets its own.
            this.Interval = 0;
            this.StartTime = new TimeSpan(22, 0, 0); // Start 10pm
        }

        public void Update(ServiceScheduleConfig c)
        {
            this.Interval = c.Interval;
            this.StartTime = c.StartTime;
        }

        public String ChecksumString
        {
            get
            {
                // Start time as total seconds, e.g. 22:15:00 gives "1440#80100" for a daily run;
                // sub-second differences are not seen.
                return Interval + "#" + StartTime.TotalSeconds;
            }
        }

        public override Boolean Equals(Object obj)
        {
            var other = obj as ServiceScheduleConfig;
            // A null or other-typed obj throws NullReferenceException here.
            if (this.Interval != other.Interval)
                return false;

            if (this.StartTime.Ticks != other.StartTime.Ticks)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Hash is by reference, while Equals compares values.
            return base.GetHashCode();
        }
        
        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            var node = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendAttribute(doc, node, "interval", Interval);
            // Ticks store the start time without rounding.
            XmlHelper.AppendAttribute(doc, node, "starttime", StartTime.Ticks); // Save in ticks for exactitudeness
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            // A node with another name (or none) is not read and false is returned.
            if (!node.Name.Equals(XmlNodeName))
            {
                return false;
            }

            this.Interval = XmlHelper.GetAttributeAsInt(node, "interval", 0);
            // Missing attributes give interval 0 and start time 00:00.
            this.StartTime = new TimeSpan(XmlHelper.GetAttributeAsLong(node, "starttime", 0));
            return true;
        }
    }
}
