/*
 * Log entry for system events, built by LogEntry.GetLogEntry when the source is LogEntity.System.
 */
using System;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class LogEntrySystem : LogEntry
    {
        public LogEntrySystem(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntrySystem(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // Names the code from LogSystemAction, or gives its digits if no member matches.
            get { return ((LogSystemAction)this.action).ToString(); }
        }
    }
}
