/*
 * Holds one source of a deployment, a package or a policy, identified by type, id and name, with
 * its order, profile, creation stamp and a DeploymentStatus object. Instances are built from
 * arguments, from a "deploysource" XML element, or from binary serialization. They are written
 * back either in a short XML form (type, id, name, order) or a full form that also adds profile,
 * creation stamp and the status child element. XmlWriteToTarget, XmlWrite, XmlRead, Update, Clone
 * and StatusTime hold classLock while they touch the fields. deploymentId and storageId live only
 * in memory, since neither the XML nor the serialized form carries them.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Util;
using Welronix.Collection;
using Welronix.Xml;
using Welronix.Remote.Device;

namespace Welronix.Remote.Deploy
{
    /// <summary>
    /// This object is used internally on the server by the Deployment object.
    /// It is both a source and a target.
    /// </summary>
	[Serializable()]
    public class DeploymentSource : ISerializable, IXmlReadWrite, IDeploymentSource, ICloneable
	{
        /// <summary>
        /// XmlRead compares this against the lower-cased node name, so it must stay lower case to
        /// match anything.
        /// </summary>
        internal static String xmlNodeName = "deploysource";

        /// <summary>
        /// Null id, name and profileId become empty strings. A null status becomes a new Unknown
        /// status stamped with the current local time, so status is set when this constructor
        /// returns.
        /// </summary>
        public DeploymentSource(SourceType type, String id, String name, DeploymentStatus status, String profileId)
		{
			sourceType = type;
			this.id = (id == null ? "" : id);
			this.name = (name == null ? "" : name);
            this.profileId = (profileId == null ? "" : profileId);
            this.status = (status == null ? new DeploymentStatus(DeployStatus.Unknown, DateTime.Now) : status);
		}
		
		/// <summary>
		/// Throws when XmlRead rejects the node, meaning the element is not named "deploysource" or
		/// has no "type" attribute. A node without a status child leaves status null, so a default
		/// DeploymentStatus takes its place.
		/// </summary>
		public DeploymentSource(XmlNode node)
		{
			if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");

            if (this.status == null)
                this.status = new DeploymentStatus();
		}

        #region ISerializable Members

        /// <summary>
        /// Reads back the keys GetObjectData writes. "created" is read inside try because data
        /// without that entry makes GetInt64 throw, and the field then stays 0.
        /// </summary>
        protected DeploymentSource(SerializationInfo info, StreamingContext context)
        {
            this.id = info.GetString("id");
            this.name = info.GetString("name");
            this.profileId = info.GetString("profile");
            this.order = info.GetInt32("order");
            this.status = (DeploymentStatus)info.GetValue("status", typeof(DeploymentStatus));
            this.sourceType = (SourceType)info.GetValue("type", typeof(SourceType));
            try
            {
                this.created = info.GetInt64("created");
            }
            catch (Exception) { }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", this.id);
            info.AddValue("name", this.name);
            info.AddValue("profile", this.profileId);
            info.AddValue("order", this.order);
            info.AddValue("status", this.status);
            info.AddValue("type", this.sourceType);
            info.AddValue("created", this.created);
        }

        #endregion

        public int Order
        {
            get
            {
                return order;
            }
            set
            {
                order = value;
            }
        }

        public long Created
        {
            get
            {
                return created;
            }
            set
            {
                created = value;
            }
        }

        /// <summary>
        /// Changes the state inside the existing DeploymentStatus object rather than replacing it.
        /// Any other DeploymentSource sharing that instance after Update sees the change too.
        /// </summary>
        public void SetStatus(DeployStatus status)
        {
            this.status.SetStatus(status);
        }

        public DeployStatus Status
        {
            get
            {
                return this.status.Status;
            }
        }

        public DateTime StatusTime
        {
            get
            {
                DateTime dt;
                lock (classLock)
                {
                    dt = new DateTime(status.Time.Ticks);
                }
                return dt;
            }
        }

        public SourceType SourceType
        {
            get { return sourceType; }
            set { sourceType = value; }
        }

        public String Id
        {
            get { return id; }
            set { id = value; }
        }

        public String DeploymentId
        {
            get
            {
                return deploymentId;
            }
            set
            {
                deploymentId = value;
            }
        }

        public int StorageId
        {
            get { return storageId; }
            set { storageId = value; }
        }

        public String Name
        {
            get { return name; }
            set { name = (value == null) ? "" : value; }
        }

        public String Profile
        {
            get { return profileId; }
            set { profileId = (value == null) ? "" : value; }
        }

        public string XmlNodeName
        {
            get
            {
                return xmlNodeName;
            }
        }

        /// <summary>
        /// Writes only type, id, name and order. XmlWrite calls this first and then adds the
        /// remaining attributes and the status element.
        /// </summary>
        public XmlNode XmlWriteToTarget(XmlDocument doc)
        {
            XmlElement targetNode = doc.CreateElement(xmlNodeName);
            lock (classLock)
            {
                XmlHelper.AppendAttribute(doc, targetNode, "type", this.sourceType.ToString());
                XmlHelper.AppendAttribute(doc, targetNode, "id", this.id);
                XmlHelper.AppendAttribute(doc, targetNode, "name", this.name);
                XmlHelper.AppendAttribute(doc, targetNode, "order", this.order.ToString());
            }
            return targetNode;
        }

        /// <summary>
        /// The write type argument is not passed on, so the status child is always written in Full
        /// form. The output matches what XmlRead expects, with "type" holding the enum member name.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode targetNode = XmlWriteToTarget(doc);
            lock (classLock)
            {
                XmlHelper.AppendAttribute(doc, targetNode, "profile", this.profileId);
                XmlHelper.AppendAttribute(doc, targetNode, "created", created.ToString());

                targetNode.AppendChild(status.XmlWrite(doc, XmlWriteType.Full));
            }

            return targetNode;
        }

		/// <summary>
		/// The element name test ignores case. Returns false with all fields unchanged when the
		/// name differs or "type" is missing. Enum.Parse (case-sensitive here) and Int32.Parse
		/// throw on bad text rather than returning false. A missing order or created attribute
		/// reads as 0.
		/// </summary>
		public bool XmlRead(XmlNode node)
		{
			if (node.Name.ToLower().Equals(xmlNodeName))
			{
				XmlAttribute sourceTypeAttribute = node.Attributes["type"];
				if (sourceTypeAttribute != null)
				{
                    lock (classLock)
                    {
                        this.sourceType = (SourceType)Enum.Parse(typeof(SourceType), sourceTypeAttribute.Value);
                        this.id = XmlHelper.GetAttribute(node, "id");
                        this.order = Int32.Parse(XmlHelper.GetAttribute(node, "order", "0"));
                        this.name = XmlHelper.GetAttribute(node, "name");
                        this.created = XmlHelper.GetAttributeAsLong(node, "created", 0);
                        this.profileId = XmlHelper.GetAttribute(node, "profile");

                        if (node.HasChildNodes)
                        {
                            // Only children whose name equals DeploymentStatus.XMLNODENAME exactly
                            // are read. Each one replaces status, so with several the last one
                            // wins, and with none status keeps its earlier value.
                            foreach (XmlNode child in node.ChildNodes)
                            {
                                if (child.Name.Equals(DeploymentStatus.XMLNODENAME))
                                {
                                    this.status = new DeploymentStatus(child);
                                }
                            }
                        }
                    }

					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// For example, a Package source named "Setup" with id "42" gives "Package_Setup_42".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}_{1}_{2}", sourceType, name, id);
        }

        /// <summary>
        /// Copies type, name, order, profile and the status reference, but not id, deploymentId,
        /// storageId or created. After this call both objects share one DeploymentStatus instance.
        /// </summary>
        public void Update(DeploymentSource s)
        {
            lock (classLock)
            {
                this.sourceType = s.sourceType;
                this.name = s.name;
                this.status = s.status;
                this.order = s.order;
                this.profileId = s.profileId;
            }
        }

        /// <summary>
        /// The status is cloned, so SetStatus on the copy leaves this object's status alone. Values
        /// pass through the public constructor, which turns null strings into empty ones.
        /// </summary>
        public object Clone()
        {
            DeploymentSource cloneSource;

            lock (classLock)
            {
                cloneSource = new DeploymentSource(sourceType, id, name, (DeploymentStatus)status.Clone(), profileId);
                cloneSource.storageId = storageId;
                cloneSource.order = order;
                cloneSource.created = created;
                if (deploymentId != null)
                    cloneSource.deploymentId = (string)deploymentId.Clone();
            }
            return cloneSource;
        }

        private object classLock = new object();
        private SourceType sourceType;
        private String id;
        private String deploymentId;
        private int storageId;
        private String name;
        private String profileId;
        private int order;
        private DeploymentStatus status;
        private long created;
    }
}
