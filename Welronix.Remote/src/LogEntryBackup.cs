/*
 * Log entry for backup events; storage and XML handling all come from LogEntry.
 */
using System;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class LogEntryBackup : LogEntry
    {
        public LogEntryBackup(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryBackup(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // Casts the stored code to LogBackupAction; a code naming no member comes out as its
            // digits.
            get { return ((LogBackupAction)this.action).ToString(); }
        }
    }
}
