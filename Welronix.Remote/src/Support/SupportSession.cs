/*
 * Records one support session logged under a case: who ran it, which device and device user it
 * concerned, its start and end as Windows file times, option flags and free-text notes. The id,
 * start and end are held in SafeLong instances, and the Billable and IsPublic properties set and
 * clear single bits of the options value. XmlWrite builds a supportsession element with every
 * field as an attribute and the notes as its text, and XmlRead restores them from such an element.
 * Clone copies all fields, while Update copies only options, end and notes from another session.
 */
using System;
using System.Xml;
using Welronix.Util;
using Welronix.Xml;
using Welronix.Remote.Device;

namespace Welronix.Remote.Support
{
    /// <summary>
    /// Support session logged as part of support case. 
    /// </summary>
    
    public class SupportSession : IXmlReadWrite, ICloneable
    {
        public static readonly string XMLNODENAME = "supportsession";
        
        /// <summary>
        /// The properties read and write through Value, and Clone creates new instances so a copy
        /// never shares them with its source.
        /// </summary>
        private SafeLong storageId = new SafeLong(0);
        
        private string supportCaseId;
        
        private SupportSessionOption options;
        
        private SafeLong sessionStart = new SafeLong(0);
        
        private SafeLong sessionEnd = new SafeLong(0);
        
        private string sessionUserId = String.Empty;
        
        private string sessionUserName = String.Empty;
        
        private string sessionUserRealName = String.Empty;
        
        private string imei = String.Empty;
        
        private string phoneNumber = String.Empty;
        
        private string deviceUserId = String.Empty;
        
        private string deviceUserName = String.Empty;
        
        private string deviceUserRealName = String.Empty;
        
        private DeviceStatus deviceStatus;
        
        private string notes = String.Empty;


        public SupportSession()
        {
        }

        public SupportSession(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }
        
		/// <summary>
		/// Start and end are formatted through DateTime.FromFileTime, so a session with end 0 still
		/// shows a time for its end.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("SupportSession_");
			sb.Append(sessionUserName);
			sb.Append("_");
			sb.Append(DateTime.FromFileTime(sessionStart.Value).ToCompactDateTimeString());
			sb.Append("_");
			sb.Append(DateTime.FromFileTime(sessionEnd.Value).ToCompactDateTimeString());
			return sb.ToString();
		}

		/// <summary>
		/// Start must be at least 1 and the user id non-empty. End, device fields and notes are not
		/// checked, so a session still running with end 0 passes.
		/// </summary>
		public bool ValidateForStorage()
		{
			if (sessionStart.Value < 1)
				return false;
			if (!sessionUserId.HasContent())
				return false;
			return true;
		}

        public long StorageId
        {
            get
            {
                return storageId.Value;
            }
            set
            {
                storageId.Value = value;
            }
        }
        
		public bool Billable
		{
			// Masks out the billable bit, and any non-zero result counts as set.
			get { return (options & SupportSessionOption.billable) > 0 ; }
			set 
			{
				// set
				if (value && (options & SupportSessionOption.billable) <= 0)
				{
					options = options | SupportSessionOption.billable;
				}
				// unset
				else if (!value && (options & SupportSessionOption.billable) > 0)
				{ 
					options = options ^ SupportSessionOption.billable; 
				}
			}
		}
        
		public bool IsPublic
		{
			// Uses the same mask, OR and guarded XOR scheme for the ispublic bit.
			get { return (options & SupportSessionOption.ispublic) > 0 ; }
			set 
			{
				// set
				if (value && (options & SupportSessionOption.ispublic) <= 0)
				{
					options = options | SupportSessionOption.ispublic;
				}
				// unset
				else if (!value && (options & SupportSessionOption.ispublic) > 0)
				{ 
					options = options ^ SupportSessionOption.ispublic; 
				}
			}
		}

		public string SupportCaseId
        {
    		get
			{
				return this.supportCaseId;
			}
			set
			{
				this.supportCaseId = value;
			}
		}

		public SupportSessionOption Options
		{
			get
			{
				return this.options;
			}
			set
			{
				this.options = value;
			}
		}

		public long SessionStart
        {
    		get
			{
				return this.sessionStart.Value;
			}
			set
			{
				this.sessionStart.Value = value;
			}
		}
        
		public long SessionEnd
        {
    		get
			{
				return this.sessionEnd.Value;
			}
			set
			{
				this.sessionEnd.Value = value;
			}
		}

		public string SessionUserId
        {
    		get
			{
				return this.sessionUserId;
			}
			set
			{
				this.sessionUserId = value;
			}
		}

		public string SessionUserName
        {
    		get
			{
				return this.sessionUserName;
			}
			set
			{
				this.sessionUserName = value;
			}
		}

		public string SessionUserRealName
        {
    		get
			{
				return this.sessionUserRealName;
			}
			set
			{
				this.sessionUserRealName = value;
			}
		}
                
		public string Imei
        {
    		get
			{
				return this.imei;
			}
			set
			{
				this.imei = value;
			}
		}
        
		public string PhoneNumber
        {
    		get
			{
				return this.phoneNumber;
			}
			set
			{
				this.phoneNumber = value;
			}
		}
        
		public string DeviceUserId
        {
    		get
			{
				return this.deviceUserId;
			}
			set
			{
				this.deviceUserId = value;
			}
		}
        
		public string DeviceUserName
        {
    		get
			{
				return this.deviceUserName;
			}
			set
			{
				this.deviceUserName = value;
			}
		}

		public string DeviceUserRealName
        {
    		get
			{
				return this.deviceUserRealName;
			}
			set
			{
				this.deviceUserRealName = value;
			}
		}
                
		public string Notes
        {
    		get
			{
				return this.notes;
			}
			set
			{
				this.notes = value;
			}
		}

		public DeviceStatus DeviceStatus
        {
    		get
			{
				return this.deviceStatus;
			}
			set
			{
				this.deviceStatus = value;
			}
		}

		#region IXmlReadWrite Members
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			// Creates its own element from XMLNODENAME rather than through a base class.
			XmlElement node = doc.CreateElement(XMLNODENAME);

			// att
			XmlHelper.AppendAttribute(doc, node, "storageid", this.storageId.Value.ToString());
			XmlHelper.AppendAttribute(doc, node, "caseid", this.supportCaseId);
			// Options and device status are written by enum name and read back with Enum.Parse, so
			// renaming their members breaks reading stored XML.
			XmlHelper.AppendAttribute(doc, node, "options", this.options.ToString());
			XmlHelper.AppendAttribute(doc, node, "start", this.sessionStart.Value.ToString());
			XmlHelper.AppendAttribute(doc, node, "end", this.sessionEnd.Value.ToString());
			// Each string field must be non-null here, since ToString is called on it.
			XmlHelper.AppendAttribute(doc, node, "userid", this.sessionUserId.ToString());
			XmlHelper.AppendAttribute(doc, node, "username", this.sessionUserName.ToString());
			XmlHelper.AppendAttribute(doc, node, "userrealname", this.sessionUserRealName.ToString());
			XmlHelper.AppendAttribute(doc, node, "imei", this.imei.ToString());
			XmlHelper.AppendAttribute(doc, node, "phonenumber", this.phoneNumber.ToString());
			XmlHelper.AppendAttribute(doc, node, "deviceuserid", this.deviceUserId.ToString());
			XmlHelper.AppendAttribute(doc, node, "deviceusername", this.deviceUserName.ToString());
			XmlHelper.AppendAttribute(doc, node, "deviceuserrealname", this.deviceUserRealName.ToString());
			XmlHelper.AppendAttribute(doc, node, "devicestatus", this.deviceStatus.ToString());        
        
			// Notes go into the element text, not an attribute, and XmlRead takes them back from
			// InnerText.
			node.InnerText = notes;
		    return node;
		}

		public bool XmlRead(XmlNode node)
		{
			// The name test is case-insensitive through ToLower. Any other element returns false,
			// which makes the XmlNode constructor throw.
			if (node.Name.ToLower().Equals(XMLNODENAME))
			{
				// The storageid attribute must be present and numeric, or Int64.Parse throws.
				this.storageId.Value = Int64.Parse(XmlHelper.GetAttribute(node, "storageid"));
				this.supportCaseId = XmlHelper.GetAttribute(node, "caseid");
				// A missing options attribute keeps the current flags, which are the enum default
				// on a new instance.
				this.options = (SupportSessionOption)Enum.Parse(typeof(SupportSessionOption), XmlHelper.GetAttribute(node, "options", this.options.ToString()));
				// Start and end default to "0" and are parsed into the existing SafeLong
				// instances.
				sessionStart.Parse(XmlHelper.GetAttribute(node, "start", "0"));
				sessionEnd.Parse(XmlHelper.GetAttribute(node, "end", "0"));
				sessionUserId = XmlHelper.GetAttribute(node, "userid");
				sessionUserName = XmlHelper.GetAttribute(node, "username");
				sessionUserRealName = XmlHelper.GetAttribute(node, "userrealname");
				// Device fields fall back to empty strings, while the user fields have no default.
				imei = XmlHelper.GetAttribute(node, "imei", "");
				phoneNumber = XmlHelper.GetAttribute(node, "phonenumber", "");
				deviceUserId = XmlHelper.GetAttribute(node, "deviceuserid", "");
				deviceUserName = XmlHelper.GetAttribute(node, "deviceusername", "");
				deviceUserRealName = XmlHelper.GetAttribute(node, "deviceuserrealname", "");
				// A missing devicestatus becomes Unknown.
				deviceStatus = (DeviceStatus)Enum.Parse(typeof(DeviceStatus), XmlHelper.GetAttribute(node, "devicestatus", DeviceStatus.Unknown.ToString()));
				notes = node.InnerText;

				return true;                
			}

			return false;
		}

		public string XmlNodeName
		{
			get
			{
				return XMLNODENAME;
			}
		}
		#endregion

		#region ICloneable Members
		public object Clone()
		{
			// Copies field by field with new SafeLong instances for id, start and end, while the
			// string fields are shared as immutable values.
			SupportSession clone = new SupportSession();
			clone.storageId = new SafeLong(this.storageId.Value);
			clone.supportCaseId = this.supportCaseId;
			clone.options = this.options;
			clone.sessionStart = new SafeLong(this.sessionStart.Value);
			clone.sessionEnd = new SafeLong(this.sessionEnd.Value);
			clone.sessionUserId = this.sessionUserId;
			clone.sessionUserName = this.sessionUserName;
			clone.sessionUserRealName = this.sessionUserRealName;
			clone.imei = this.imei;
			clone.phoneNumber = this.phoneNumber;
			clone.deviceUserId = this.deviceUserId;
			clone.deviceUserName = this.deviceUserName;
			clone.deviceUserRealName = this.deviceUserRealName;
			clone.notes = this.notes;
			clone.deviceStatus = this.deviceStatus;
			return clone;
		}
		#endregion

		#region Update

		// only these values are relevant to be updated through auto or user sync
		public void Update(SupportSession s)
		{
            // Start, ids, user and device fields stay as they are. The end time is written into
            // the existing SafeLong rather than replacing it.
            this.options = s.options;
            this.sessionEnd.Value = s.sessionEnd.Value;
            this.notes = s.notes;
		}
		
		#endregion
	}
}
