/*
 * Nine LogEntry subclasses, for deployments, packages, generic packages, policies, users, user
 * groups, domains, files and file directories. Each only forwards its arguments to the base
 * constructors and picks the enum its ActionStr uses. None overrides XmlNodeName, so all of them
 * read and write a "logentry" element.
 */
using System;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    /// <summary>
    /// GetLogEntry builds this type for a source of LogEntity.Deployment. All parsing is done by
    /// LogEntry.XmlRead.
    /// </summary>
    public class LogEntryDeployment : LogEntry
    {
        public LogEntryDeployment(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        /// <summary>
        /// Throws through the base constructor unless the node is named "logentry".
        /// </summary>
        public LogEntryDeployment(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // Enum ToString gives the member name, or the number itself when the code names no
            // member of LogDeploymentAction.
            get { return ((LogDeploymentAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// Package events; GetLogEntry builds this type for a source of LogEntity.Package.
    /// </summary>
    public class LogEntryPackage : LogEntry
    {

        public LogEntryPackage(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryPackage(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            get { return ((LogPackageAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// Uses LogPackageAction just like LogEntryPackage, so both render the same action code to the
    /// same text.
    /// </summary>
    public class LogEntryGenericPackage : LogEntry
    {
        public LogEntryGenericPackage(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryGenericPackage(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            get { return ((LogPackageAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// Policy events, with action names taken from LogPolicyAction.
    /// </summary>
    public class LogEntryPolicy : LogEntry
    {
        public LogEntryPolicy(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryPolicy(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            get { return ((LogPolicyAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// User events, with action names taken from LogUserAction.
    /// </summary>
    public class LogEntryUser : LogEntry
    {
        public LogEntryUser(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryUser(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            get { return ((LogUserAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// User group events, with action names taken from LogUserGroupAction.
    /// </summary>
    public class LogEntryUserGroup : LogEntry
    {
        public LogEntryUserGroup(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryUserGroup(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            get { return ((LogUserGroupAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// Domain events; GetLogEntry builds this type for a source of LogEntity.Domain.
    /// </summary>
    public class LogEntryDomain : LogEntry
    {
        public LogEntryDomain(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {

        }

        public LogEntryDomain(XmlNode node)
            : base(node)
        {

        }

        public override string ActionStr
        {
            get { return ((LogDomainAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// File events, with action names taken from LogFileAction.
    /// </summary>
    public class LogEntryFile : LogEntry
    {
        public LogEntryFile(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryFile(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            get { return ((LogFileAction)this.action).ToString(); }
        }
    }

    /// <summary>
    /// File directory events, built by GetLogEntry for a source of LogEntity.FileDir.
    /// </summary>
    public class LogEntryFileDir : LogEntry
    {
        public LogEntryFileDir(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
            : base(created, source, sourceId, action, actionText, target, targetId)
        {
        }

        public LogEntryFileDir(XmlNode node)
            : base(node)
        {
        }

        public override string ActionStr
        {
            // The same code reads differently in each subclass, because each casts it to its own
            // enum.
            get { return ((LogFileDirAction)this.action).ToString(); }
        }
    }
}
