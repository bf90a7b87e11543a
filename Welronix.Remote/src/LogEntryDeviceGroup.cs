/*
 * Log entry for device group events, built by LogEntry.GetLogEntry for LogEntity.DeviceGroup.
 */
using System;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class LogEntryDeviceGroup : LogEntry
    {
        public LogEntryDeviceGroup(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryDeviceGroup(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // Names the code from LogDeviceGroupAction, or gives its digits if no member matches.
            get { return ((LogDeviceGroupAction)this.action).ToString(); }
        }
    }
}
