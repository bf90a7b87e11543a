/*
 * Abstract base for audit records holding when something happened, the kind and id of source and
 * target, a numeric action code and optional text. Subclasses differ only in ActionStr, which
 * turns the code into a name from their own action enum. Records round-trip through an XML element
 * named by XmlNodeName, with entity kinds and the action stored as integers. GetLogEntry rebuilds
 * the right subclass from such an element using its source attribute.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    [Serializable]
    public abstract class LogEntry : IXmlReadWrite
    {
        protected long created;
        protected LogEntity sourceEntity;
        protected String sourceId;
        protected int action;
        protected string actionText;
        protected LogEntity targetEntity;
        protected String targetId;

        public static String XMLNODENAME = "logentry";

        /// <summary>
        /// Private, so every subclass must chain to one of the protected constructors below.
        /// </summary>
        private LogEntry()
        {
        }

        /// <summary>
        /// XmlRead checks the node name through the virtual XmlNodeName, so a subclass override is
        /// honoured even during this base constructor. A mismatch throws a plain Exception.
        /// </summary>
        protected LogEntry(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        protected LogEntry(long created, LogEntity source, String sourceId, int action, string actionText, LogEntity target, String targetId)
        {
            this.created = created;
            sourceEntity = source;
            this.sourceId = sourceId;
            this.action = action;
            this.actionText = actionText;
            targetEntity = target;
            this.targetId = targetId;
        }

        public long Created
        {
            get { return created; }
        }

        public String CreatedStr
        {
            get { return StringUtil.ToDateTimeString(created); }
        }

        public int Action
        {
            get { return action; }
        }

        public abstract string ActionStr { get; }

        public String Text
        {
            get { return actionText; }
        }

        public LogEntity Source
        {
            get { return sourceEntity; }
        }

        public LogEntity Target
        {
            get { return targetEntity; }
        }

        public String SourceId
        {
            get { return sourceId; }
        }

        public String TargetId
        {
            get { return targetId; }
        }

        public virtual string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Entity kinds are written as integers rather than names, so renaming an enum member keeps
        /// existing XML readable while renumbering it does not.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendAttribute(doc, node, "action", this.action.ToString());
            XmlHelper.AppendAttribute(doc, node, "created", this.created.ToString());
            XmlHelper.AppendAttribute(doc, node, "source", ((int)this.sourceEntity).ToString());
            XmlHelper.AppendAttribute(doc, node, "sourceid", this.sourceId);
            XmlHelper.AppendAttribute(doc, node, "target", ((int)this.targetEntity).ToString());
            XmlHelper.AppendAttribute(doc, node, "targetid", this.targetId);
            XmlHelper.AppendAttribute(doc, node, "text", this.actionText);
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            bool retVal = false;
            // The name match is case-sensitive. int.Parse and long.Parse throw on non-numeric
            // text, and fields assigned before the failing parse keep their new values.
            if (node.Name.Equals(XmlNodeName))
            {
                action = int.Parse(XmlHelper.GetAttribute(node, "action"));
                created = long.Parse(XmlHelper.GetAttribute(node, "created"));
                sourceEntity = (LogEntity)int.Parse(XmlHelper.GetAttribute(node, "source"));
                sourceId = XmlHelper.GetAttribute(node, "sourceid");
                targetEntity = (LogEntity)int.Parse(XmlHelper.GetAttribute(node, "target"));
                targetId = XmlHelper.GetAttribute(node, "targetid");
                actionText = XmlHelper.GetAttribute(node, "text");
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Chooses the subclass from the source attribute alone. The chosen constructor then throws
        /// if the node's name differs from its XmlNodeName. A source value with no case here
        /// returns null.
        /// </summary>
        public static LogEntry GetLogEntry(XmlNode node)
        {
            LogEntry retVal = null;
            var logEntity = (LogEntity)int.Parse(XmlHelper.GetAttribute(node, "source"));
            switch (logEntity)
            {
                case LogEntity.Device:
                    retVal = new LogEntryDevice(node);
                    break;
                case LogEntity.DeviceGroup:
                    retVal = new LogEntryDeviceGroup(node);
                    break;
                case LogEntity.Backup:
                    retVal = new LogEntryBackup(node);
                    break;
                case LogEntity.Deployment:
                    retVal = new LogEntryDeployment(node);
                    break;
                case LogEntity.Package:
                    retVal = new LogEntryPackage(node);
                    break;
                case LogEntity.Policy:
                    retVal = new LogEntryPolicy(node);
                    break;
                case LogEntity.User:
                    retVal = new LogEntryUser(node);
                    break;
                case LogEntity.UserGroup:
                    retVal = new LogEntryUserGroup(node);
                    break;
                case LogEntity.File:
                    retVal = new LogEntryFile(node);
                    break;
                case LogEntity.FileDir:
                    retVal = new LogEntryFileDir(node);
                    break;
                case LogEntity.System:
                    retVal = new LogEntrySystem(node);
                    break;
                case LogEntity.Domain:
                    retVal = new LogEntryDomain(node);
                    break;
                case LogEntity.Support:
                    retVal = new LogEntrySupport(node);
                    break;
                default:
                    retVal = null;
                    break;
            }
            return retVal;
        }

        public override String ToString()
        {
            // Prefers the free text, and falls back to the enum name from ActionStr when
            // StringUtil.HasContent reports none.
            if (!StringUtil.HasContent(this.actionText))
            {
                return this.ActionStr;
            }
            return this.actionText;
        }
    }
}
