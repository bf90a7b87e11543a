/*
 * Describes one scheduled run of an IAction: its id, its due time, an optional repeat interval and
 * count, whether it persists, and a description kept only when display is set. It round-trips
 * through binary serialization via ISerializable and through a "scheduleritem" XML element, and
 * both forms store the description only when display is true. The public constructors chain to the
 * private parameterless one, which sets start to the current local time. The XML and
 * deserialization constructors take start from stored data instead.
 */
using System;
using System.Xml;
using System.Runtime.Serialization;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    [Serializable]
    public class SchedulerItem : ISerializable, IXmlReadWrite
    {
        string id;
        IAction action;
        bool persist;
        DateTime start;
        DateTime due;
        /// <summary>
        /// Zero unless a repeating constructor or the setter changes it.
        /// </summary>
        TimeSpan interval = new TimeSpan(0);
        int repeat;
        bool display;
        string description;

        public static String XMLNODENAME = "scheduleritem";

        SchedulerItem()
        {
            start = DateTime.Now;
        }

        public SchedulerItem(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        public SchedulerItem(string id, IAction action, DateTime due, bool persist) : this()
        {
            this.id = id;
            this.action = action;
            this.due = due;
            this.persist = persist;
        }

        /// <summary>
        /// display is set only when the description has content, so an empty description is never
        /// serialized.
        /// </summary>
        public SchedulerItem(string id, IAction action, DateTime due, bool persist, string description)
            : this(id, action, due, persist)
        {
            this.description = description;
            display = StringUtil.HasContent(description);            
        }

        public SchedulerItem(string id, IAction action, DateTime due, TimeSpan interval, int times, bool persist) : this(id, action, due, persist)
        {
            this.interval = interval;
            repeat = times;
        }

        /// <summary>
        /// Unlike the constructor above, this one sets display to true whatever the description
        /// holds.
        /// </summary>
        public SchedulerItem(string id, IAction action, DateTime due, TimeSpan interval, int times, bool persist, string description)
            : this(id, action, due, interval, times, persist)
        {
            this.description = description;
            display = true;
        }

        /// <summary>
        /// Reads the keys written by GetObjectData. The description is read only when display is
        /// true, matching the write side; otherwise it stays null.
        /// </summary>
        protected SchedulerItem(SerializationInfo info, StreamingContext context)
        {
            action = (IAction)info.GetValue("action", typeof(IAction));
            id = info.GetString("id");
            due = info.GetDateTime("due");
            interval = new TimeSpan(info.GetInt64("interval"));
            repeat = info.GetInt32("repeat");
            persist = info.GetBoolean("persist");
            start = info.GetDateTime("start");
            display = info.GetBoolean("display");
            if (display)
            {
                description = info.GetString("description");
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("action", action);
            info.AddValue("id", id);
            info.AddValue("due", due);
            // Stored as a tick count, which the deserialization constructor turns back into a
            // TimeSpan.
            info.AddValue("interval", interval.Ticks);
            info.AddValue("repeat", repeat);
            info.AddValue("persist", persist);
            info.AddValue("start", start);
            info.AddValue("display", display);
            if (display)
            {
                info.AddValue("description", description);
            }
        }

        public override String ToString()
        {
            // Throws NullReferenceException when Action is null, as it is after construction from
            // XML, since XmlRead never sets it.
            return action.ToString();
        }

        public String Id
        {
            get { return id; }
            set { id = value; }
        }

        public bool Persist
        {
            get { return persist; }
            set { persist = value; }
        }

        public IAction Action
        {
            get { return action; }
            set { action = value; }
        }

        public DateTime Due
        {
            get { return due; }
            set { due = value; }
        }

        public TimeSpan Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        public DateTime Start
        {
            get { return start; }
            set { start = value; }
        }

        public int Repeat
        {
            get { return repeat; }
            set { repeat = value; }
        }

        public bool Display
        {
            get { return display; }
            set { display = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// The action is not written, so an item read back from XML has no Action. ToFileTime
        /// stores due and start as UTC file times and throws for times before the file-time epoch;
        /// FromFileTime in XmlRead returns local time.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "id", id);
            XmlHelper.AppendAttribute(doc, node, "due", due.ToFileTime().ToString());
            XmlHelper.AppendAttribute(doc, node, "interval", interval.Ticks.ToString());
            XmlHelper.AppendAttribute(doc, node, "repeat", repeat.ToString());
            XmlHelper.AppendAttribute(doc, node, "persist", persist.ToString());
            XmlHelper.AppendAttribute(doc, node, "start", start.ToFileTime().ToString());
            XmlHelper.AppendAttribute(doc, node, "display", display.ToString());
            if (display)
            {
                XmlHelper.AppendAttribute(doc, node, "description", description);
            }
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            // The name match is case-sensitive. bool.Parse accepts the "True"/"False" that
            // XmlWrite produces, and a failing parse throws after earlier fields were already set.
            if (node.Name.Equals(XMLNODENAME))
            {
                id = XmlHelper.GetAttribute(node, "id");
                due = DateTime.FromFileTime(long.Parse(XmlHelper.GetAttribute(node, "due")));
                start = DateTime.FromFileTime(long.Parse(XmlHelper.GetAttribute(node, "start")));
                interval = TimeSpan.FromTicks(long.Parse(XmlHelper.GetAttribute(node, "interval")));
                repeat = int.Parse(XmlHelper.GetAttribute(node, "repeat"));
                persist = bool.Parse(XmlHelper.GetAttribute(node, "persist"));
                display = bool.Parse(XmlHelper.GetAttribute(node, "display"));
                if (display)
                {
                    description = XmlHelper.GetAttribute(node, "description");
                }
                return true;
            }
            return false;
        }
    }
}
