/*
 * Base for configurable domain services: it holds the id, name, enabled and archived flags and a
 * schedule, and leaves type-specific fields to subclass hooks. GetChecksum hashes the base fields,
 * the schedule and the subclass ChecksumString. Update copies from another service only when those
 * checksums differ, then calls OnUpdate. XmlWrite and XmlRead handle the base attributes and the
 * schedule element before handing the node to OnXmlWrite or OnXmlRead. Clone goes through XmlWrite
 * and DomainServiceFactory.CreateService, which ends in the XmlNode constructor.
 */
using System;
using Welronix.Checksum;
using Welronix.Util;
using Welronix.Xml;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Xml;

namespace Welronix.Remote.Service
{
    public abstract class DomainService : IDomainService, IXmlReadWrite, ICloneable
    {
        #region Constructors
        /// <summary>
        /// Each new instance gets its own GUID string as ServiceId.
        /// </summary>
        protected DomainService()
        {
            this.StorageId = 0;
            this.ServiceId = StringUtil.GuidToString();
            this.Name = "";
            this.Enabled = false;
            this.Archived = false;
            this.ScheduleConfig = new ServiceScheduleConfig();
        }

        /// <summary>
        /// ScheduleConfig is created first because XmlRead reads into it. The constructor throws
        /// when the node's name isn't exactly this ServiceType's name.
        /// </summary>
        public DomainService(XmlNode node)
        {
            this.ScheduleConfig = new ServiceScheduleConfig();
            // Read all service data from xml
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read ExtenderService XmlNode!");
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Update current object with data from another object with same ServiceId
        /// </summary>        
        public bool Update(IDomainService s)
        {
            // Update only if checksum differs
            bool shouldUpdate = this.GetChecksum() != s.GetChecksum();

            if (shouldUpdate)
            {
                // ServiceId and every checksummed base field are copied. StorageId is neither
                // compared nor copied, so the local storage id survives an update.
                this.ServiceId = s.ServiceId;
                this.Name = s.Name;
                this.Enabled = s.Enabled;
                this.Archived = s.Archived;
                // Copies the interval and start time in place, keeping this object's
                // ScheduleConfig instance.
                this.ScheduleConfig.Update(s.ScheduleConfig);

                OnUpdate(s);
            }

            // True means fields were copied. Equal checksums leave the object untouched and return
            // false.
            return shouldUpdate;
        }
        #endregion Methods


        public override String ToString()
        {
            return StringUtil.Format("{0}({1})[{2}]", this.Name.NotNull(), this.ServiceType.ToString(), this.ServiceId.NotNull());
        }

        public virtual long GetChecksum()
        {
            // The parts are joined with '#' except between the schedule and subclass strings. For
            // example, a 1440-minute schedule starting 22:00 contributes "1440#79200", followed
            // directly by the subclass string.
            return Sha256.GetUInt64HashCodeAsInt64(StringUtil.Format("{0}#{1}#{2}#{3}#{4}{5}",
                this.ServiceId.NotNull(), this.Name.NotNull(), this.Enabled.ToString(), this.Archived.ToString(), this.ScheduleConfig.ChecksumString, this.ChecksumString));
        }

        #region IDomainService Members
        public long StorageId { get; set; }
        public String ServiceId { get; set; }
        public String Name { get; set; }
        public Boolean Enabled { get; set; }
        public Boolean Archived { get; set; }
        public abstract DomainServiceType ServiceType { get; }
        public abstract String ServiceTypeDescription { get; }
        public abstract bool AllowMultiple { get; }
        public abstract bool AllowDelete { get; }
        public virtual bool AllowExecute { get { return true; } }

        /// <summary>
        /// Flag to show that this service is created automatically
        /// </summary>
        public virtual bool AutoCreate { get { return false; } }

        public ServiceScheduleConfig ScheduleConfig { get; set; }
        #endregion
        #region IXmlReadWrite Members
        public String XmlNodeName
        {
            // The element name is the enum name, such as "Extender". The factory lower-cases it
            // for lookup, while XmlRead requires an exact match.
            get { return ServiceType.ToString(); }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType writeType)
        {
            var node = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendAttribute(doc, node, "id", this.ServiceId);
            XmlHelper.AppendAttribute(doc, node, "storageid", this.StorageId);
            XmlHelper.AppendAttribute(doc, node, "name", this.Name);
            XmlHelper.AppendAttribute(doc, node, "enabled", this.Enabled);
            XmlHelper.AppendAttribute(doc, node, "archived", this.Archived);
            // writeType only reaches the schedule writer. The subclass hook always appends its own
            // elements after the schedule child.
            node.AppendChild(this.ScheduleConfig.XmlWrite(doc, writeType));
            OnXmlWrite(node);
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            // A wrong node name returns false without touching any field.
            if (node.Name.Equals(this.XmlNodeName))
            {
                this.ServiceId = XmlHelper.GetAttribute(node, "id");
                this.StorageId = XmlHelper.GetAttributeAsLong(node, "storageid", 0);
                this.Name = XmlHelper.GetAttribute(node, "name", "");
                this.Enabled = XmlHelper.GetAttributeAsBool(node, "enabled", false);
                this.Archived = XmlHelper.GetAttributeAsBool(node, "archived", false);
                this.ScheduleConfig.XmlRead(XmlHelper.GetElement(node, ServiceScheduleConfig.XMLNODENAME));
                // Runs last, so subclass fallbacks see the base fields and schedule already
                // loaded.
                OnXmlRead(node);
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Abstract members
        /// <summary>
        /// Create string to calculate checksum off and return.
        /// This includes all fields
        /// </summary>
        protected abstract String ChecksumString { get; }

        /// <summary>
        /// Called by UpdateXX method. Defines updating of object additional properties, not
        /// mentioned in ChecksumString
        /// </summary>
        protected abstract void OnUpdate(IDomainService s);

        /// <summary>        
        /// Add childdocuments to node when writing xml
        /// </summary>
        /// <param name="node"></param>
        public abstract void OnXmlWrite(XmlNode node);

        public abstract void OnXmlRead(XmlNode node);
        #endregion

        /// <summary>
        /// clone the instance by writing it to xml and creating a new service from that xml.
        /// </summary>
        /// <returns>the cloned instance</returns>
        public object Clone()
        {
            // The clone keeps the same ServiceId and StorageId, since both travel as attributes.
            // It is built by the subclass XmlNode constructor rather than the parameterless one.
            return DomainServiceFactory.CreateService(XmlWrite(new XmlDocument(), XmlWriteType.AllChildren));
        }
    }
}
