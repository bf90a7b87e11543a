/*
 * Log entry for device events, built by LogEntry.GetLogEntry when the source is LogEntity.Device.
 */
using System;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class LogEntryDevice : LogEntry
    {
        public LogEntryDevice(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryDevice(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // Names the code from LogDeviceAction, or gives its digits if no member matches.
            get { return ((LogDeviceAction)this.action).ToString(); }
        }
    }
}
