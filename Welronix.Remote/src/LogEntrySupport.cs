/*
 * Log entry for support events, built by LogEntry.GetLogEntry when the source is
 * LogEntity.Support.
 */
using System;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class LogEntrySupport : LogEntry
    {
        public LogEntrySupport(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntrySupport(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // Names the code from LogSupportAction, or gives its digits if no member matches.
            get { return ((LogSupportAction)this.action).ToString(); }
        }
    }
}
