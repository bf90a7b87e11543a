/*
 * Pairs a deployment status value with the time it was set. The pair is kept consistent under a
 * private lock, so writers update both together and readers copy them out together. The value
 * round-trips through .NET binary serialization under the keys "status" and "time", and through a
 * "deploystatus" element whose inner text is the status and whose "time" attribute holds a Windows
 * file time.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote.Deploy
{
	[Serializable()]
    public class DeploymentStatus : ISerializable, IXmlReadWrite, ICloneable
    {
        /// <summary>
        /// Guards the status and time fields so that SetStatus, XmlRead and Clone never expose a
        /// mix of old and new values.
        /// </summary>
        private object classLock = new object();
		private DeployStatus status;
		private DateTime time;
        public static string XMLNODENAME = "deploystatus";

		public DeploymentStatus() : this(DeployStatus.Unknown, DateTime.Now)
		{}

		public DeploymentStatus(DeployStatus status, DateTime time)
		{
			this.status = status;
			this.time = time;
		}

        /// <summary>
        /// Throws when the node is not named "deploystatus". If the node has no "time" attribute,
        /// the time stays at default(DateTime), because this constructor does not chain to one that
        /// sets it.
        /// </summary>
        public DeploymentStatus(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

		/// <summary>  
		/// Deserialization constructor.  
		/// </summary>
		protected DeploymentStatus(SerializationInfo info, StreamingContext context) 
		{
			this.status = (DeployStatus)info.GetValue("status", typeof(DeployStatus));
			this.time = info.GetDateTime("time");
		}

		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, 
			 SerializationFormatter=true)]  
		public virtual void GetObjectData(SerializationInfo info,StreamingContext context) 
		{
			info.AddValue("status", this.status);
			info.AddValue("time", this.time);
		}
  
		/// <summary>
		/// Records the new status stamped with the current local time, with both fields changed
		/// under one lock.
		/// </summary>
		public void SetStatus(DeployStatus status)
		{
            lock (classLock)
            {
                this.status = status;
                this.time = DateTime.Now;
            }
		}

		public void SetStatus(DeployStatus status, DateTime time)
		{
            lock (classLock)
            {
                this.status = status;
                this.time = time;
            }
		}

		public DeployStatus Status
		{
			get {return this.status;}
		}

		public DateTime Time
		{
            get 
            { 
                DateTime date;
                lock (classLock)
                {
                    date = time; 
                }
                return date;
            }
            set 
            { 
                lock (classLock)
                {
                    time = value; 
                }
            }
		}

        public override string ToString()
        {
            return this.status.ToString();
        }



        public string XmlNodeName
        {
            get { return DeploymentStatus.XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(DeploymentStatus.XMLNODENAME);
            lock (classLock)
            {
                // The time is written as a file time, which converts the value to UTC ticks since
                // 1601. XmlRead's FromFileTime turns it back into local time.
                XmlHelper.AppendAttribute(doc, node, "time", this.time.ToFileTime().ToString());
                node.InnerText = this.status.ToString();
            }
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            // The element name is compared after lower-casing, so "DeployStatus" is accepted too.
            // A missing "time" attribute leaves the current time as it is, while unknown status
            // text makes Enum.Parse throw.
            if (node.Name.ToLower().Equals(DeploymentStatus.XMLNODENAME))
            {
                lock (classLock)
                {
                    XmlAttribute time = node.Attributes["time"];
                    if (time != null) this.time = DateTime.FromFileTime(long.Parse(time.Value));
                    this.status = (DeployStatus)Enum.Parse(typeof(DeployStatus), node.InnerText, true);
                }
                return true;
            }
            return false;
        }

        public object Clone()
        {
            DeploymentStatus status;
            lock (classLock)
            {
                // The copy is made under the lock, so the clone's status and time come from the
                // same moment.
                status = new DeploymentStatus(this.status, this.time);
            }

            return status;
        }
    }
}
