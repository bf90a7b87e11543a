/*
 * Device description records (processor, operator, installed application, memory card,
 * certificate, profile and operating system) are written to and rebuilt from XML elements through
 * IXmlReadWrite. Each XmlNode constructor calls XmlRead and throws when the node's name does not
 * match the record's element name, so a half-filled object is never returned. Applications and
 * certificates keep a CRC32 checksum over their lowercased key fields; it is recomputed whenever
 * those records are built or read. DeviceProfile also holds a list of named Metadata sections,
 * guarded by a lock, and looks up values first by section name and then by key.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

using Welronix;
using Welronix.Checksum;
using Welronix.DeviceInfo;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Device
{
	/// <summary>
	/// Describes a processor by name, type and family; the name is kept as the element's text and
	/// the other two as attributes.
	/// </summary>
	public class DeviceProcessor : IXmlReadWrite, ICloneable
	{
		public const string XMLNODENAME = "processor";
		
		private int storageId;
		private string name = "";
		private string type = "";
		private string family = "";

		public DeviceProcessor() : base()
		{
		}

		public DeviceProcessor(int storageId, string name, string type, string family)
		{
			this.storageId = storageId;
			this.name = name;
			this.type = type;
			this.family = family;
		}
				
		/// <summary>
		/// Rebuilds the processor from XML and throws unless the node is a "processor" element
		/// (matched ignoring case).
		/// </summary>
		public DeviceProcessor(XmlNode node)
		{
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		/// <summary>
		/// Two processors are equal when name, type and family all match; StorageId is not
		/// compared, so the same processor stored under two ids still counts as equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			DeviceProcessor p = obj as DeviceProcessor;
			if (name.Equals(p.name) && type.Equals(p.type) && family.Equals(p.family))
				return true;

			return false;
		}

		/// <summary>
		/// Hashes the three compared fields joined with no separator, so "ab"+"c"+"" and
		/// "a"+"bc"+"" hash alike; Equals still tells them apart, and equal objects always share a
		/// hash.
		/// </summary>
		public override int GetHashCode()
		{
			return (int)Crc32.GetStringCRC32(name + type + family, Encoding.UTF8);
		}

		public int StorageId { get { return storageId; } set { storageId = value; } }
		public string Name { get { return name; } set { name = value; } }
		public string Type { get { return type; } set { type = value; } }
		public string Family { get { return family; } set { family = value; } }
		
		public string XmlNodeName { get { return DeviceProcessor.XMLNODENAME; } }
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			XmlElement node = doc.CreateElement(DeviceProcessor.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "type", type);
			XmlHelper.AppendAttribute(doc, node, "family", family);
			node.InnerText = this.name;
			return node;
		}
		
		/// <summary>
		/// A missing type or family attribute keeps the field's current value, because that value
		/// is passed as the default.
		/// </summary>
		public bool XmlRead(XmlNode node) {
			if(node.Name.ToLower().Equals(DeviceProcessor.XMLNODENAME)) {
				type = XmlHelper.GetAttribute(node, "type", type);
				family = XmlHelper.GetAttribute(node, "family", family);
				name = node.InnerText;
				return true;
			}
			return false;
		}

		public override string ToString() 
		{
			return this.name;
		}

		public object Clone()
		{
			return new DeviceProcessor(storageId, name, type, family);
		}
	}

	/// <summary>
	/// An operator record that can go through .NET serialization as well as XML; the two paths
	/// carry different fields.
	/// </summary>
	[Serializable]
	public class DeviceOperator : ISerializable, IXmlReadWrite
	{
		private int storageId;
		private string name = "";

		public DeviceOperator() : base()
		{
		}
		
		public DeviceOperator(int storageId, string name)
		{
			this.storageId = storageId;
			this.name = name;
		}
		
		public DeviceOperator(XmlNode node)
		{
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		
		/// <summary>
		/// Serialization constructor; it reads the same "sid" and "name" keys that GetObjectData
		/// writes, so both must change together.
		/// </summary>
		protected DeviceOperator(SerializationInfo info, StreamingContext context)
		{
			storageId = info.GetInt32("sid");
			name = info.GetString("name");
		}
		
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("sid", storageId);
			info.AddValue("name", name);
		}

		public int StorageId { get { return storageId; } set { storageId = value; } }
		public string Name { get { return name; } set { name = value; } }
		
		public static string XMLNODENAME = "operator";
		public string XmlNodeName { get { return DeviceOperator.XMLNODENAME; } }
		/// <summary>
		/// Only the name is written to XML, so the storage id is lost on an XML round trip but kept
		/// by binary serialization.
		/// </summary>
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			XmlElement node = doc.CreateElement(DeviceOperator.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "name", this.name);
			return node;
		}
		
		public bool XmlRead(XmlNode node) {
			if(node.Name.ToLower().Equals(DeviceOperator.XMLNODENAME)) {
				// GetAttribute is called here without a default, unlike most other reads in this
				// file.
				this.name = XmlHelper.GetAttribute(node, "name");
				return true;
			}
			return false;
		}
		
		public override string ToString() 
		{
			return this.name;
		}
	}
	
	/// <summary>
	/// An installed application; its identity is the checksum over id, version and profile id, not
	/// its name or storage id.
	/// </summary>
	public class DeviceApplication : IXmlReadWrite, ICloneable, IDeviceItem
	{
        public static string XMLNODENAME = "application";
		private int storageId;
		private long created;

        /// <summary>
        /// Usage and date fields are written to XML only when nonzero (or positive), and a missing
        /// attribute reads back as 0, so an XML round trip keeps their values.
        /// </summary>
        public long InstallDate { get; set; }
        public long LastUpdated { get; set; }
        public long LastTimeUsed { get; set; }
        public long TimeInForeground { get; set; }
        public int LastMonthUsage { get; set; }
        
        private string id;
		private string name;
		private string version;
		private string profileId;
		private string category;
		private ApplicationAttributes attributes;
		private long size;
		private bool system;
		private int masterId;
		private uint checksum;

        public string Publisher { get; set; }
        public string Origin { get; set; }
        private string buildNumber = "";
        private long publishDate;
        private string storeCountries = "";
        private int bundleSize;
        private string categories = "";
        private int permissions;
        private string lowestOS = "";
        private string highestOS = "";
        private bool inApp;
        private int formFactor;
    
		public DeviceApplication() : base()
		{
		}
		
		/// <summary>
		/// The checksum is computed here from id, version and profile id, so those three must be
		/// set before GetChecksum is called; category starts null.
		/// </summary>
		public DeviceApplication(int storageId, string name, string version, 
			string id, string deviceprofileid, ApplicationAttributes attributes, long size, bool systemApp, long created, int masterid = 0)
		{
			this.storageId = storageId;
			this.name = name;
			this.version = version;
			this.id = id;
			this.attributes = attributes;
			this.size = size;
			this.profileId = deviceprofileid;
			this.system = systemApp;
			this.created = created;
            this.checksum = this.GetChecksum();
			category = null;
			this.masterId = masterid;
		}
		
		
		public DeviceApplication(XmlNode node)
		{
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		
		/// <summary>
		/// Valid only when id, name, version and profile id all have content; size, flags and dates
		/// are not checked.
		/// </summary>
		public bool IsValid() 
		{
			return id.HasContent() && name.HasContent() && version.HasContent() && profileId.HasContent();
		}

		public uint Checksum
		{
			get { return checksum; }
		}

		/// <summary>
		/// The hash is the checksum that Equals compares, so equal objects hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return checksum.GetHashCode();
		}
		
		/// <summary>
		/// Equality compares checksums only, so two applications differing just in letter case,
		/// name, size or attributes are equal, and a null or other type is unequal.
		/// </summary>
		public override bool Equals(object obj) 
		{
			DeviceApplication app = obj as DeviceApplication;
			return app != null && app.Checksum == this.Checksum;
		}
		
		public int StorageId { get { return storageId; } set { storageId = value; } }

        public long Created { get { return created; } set { created = value; } }
		public string ProfileId { get { return profileId; } }
		public string Name { get { return name; } set { name = value; checksum = GetChecksum(); } }
		public string Version { get { return version; } }
		[Obsolete("Executable is deprecated, please use Id instead.")]
		public string Executable { get { return id; } }
		public string Id { get { return id; } }
		public string Category { get { return category; } }
		public ApplicationAttributes Attributes { get { return attributes; } set { attributes = value; } }
		public long Size { get { return size; } set { size = value; } }
		public bool System { get { return system; } set { system = value; } }		
		public int MasterId { get { return masterId; } set { masterId = value; } }
        public string BuildNumber { get { return buildNumber; } set { buildNumber = value; } }
        public long PublishDate { get { return publishDate; } set { publishDate = value; } }
        public string StoreCountries { get { return storeCountries; } set { storeCountries = value; } }
        public int BundleSize { get { return bundleSize; } set { bundleSize = value; } }
        public string Categories { get { return categories; } set { categories = value; } }
        public int Permissions { get { return permissions; } set { permissions = value; } }
        public string LowestOS { get { return lowestOS; } set { lowestOS = value; } }
        public string HighestOS { get { return highestOS; } set { highestOS = value; } }
        public bool InApp { get { return inApp; } set { inApp = value; } }
        public int FormFactor { get { return formFactor; } set { formFactor = value; } }

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

		/// <summary>
		/// Name, profile id, version, category and id are always written; NotNull is applied to all
		/// of them except the name.
		/// </summary>
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			XmlElement node = doc.CreateElement(DeviceApplication.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "name", name);
			XmlHelper.AppendAttribute(doc, node, "pid", profileId.NotNull());
			XmlHelper.AppendAttribute(doc, node, "ver", version.NotNull());
            XmlHelper.AppendAttribute(doc, node, "category", category.NotNull());
            XmlHelper.AppendAttribute(doc, node, "id", id.NotNull());
			// With the default write type, only name, pid, ver, category and id are written; the
			// other write types (Device writes its applications for Backup and Upload) add size,
			// flags, dates and usage.
			if(wt != default(XmlWriteType)) {
				XmlHelper.AppendAttribute(doc, node, "size", size.ToString());
				XmlHelper.AppendAttribute(doc, node, "system", system.ToString());
				XmlHelper.AppendAttribute(doc, node, "attrib", ((int)attributes).ToString());
				XmlHelper.AppendAttribute(doc, node, "created", created.ToString());
				// For the full write types the id is also put in the element text, which XmlRead
				// falls back to when the "id" attribute is missing.
				node.InnerText = this.id.NotNull();

                if (InstallDate != 0) XmlHelper.AppendAttribute(doc, node, "installdate", InstallDate);
                if (LastUpdated != 0) XmlHelper.AppendAttribute(doc, node, "lastupdated", LastUpdated);
                if (LastTimeUsed != 0) XmlHelper.AppendAttribute(doc, node, "lasttimeused", LastTimeUsed);
                if (LastMonthUsage > 0) XmlHelper.AppendAttribute(doc, node, "lastmonthusage", LastMonthUsage);
                if (TimeInForeground > 0) XmlHelper.AppendAttribute(doc, node, "timeinforeground", TimeInForeground);
			}
			return node;
		}
		
		/// <summary>
		/// Every field is reset from the node, defaulting to empty text or 0, and the checksum is
		/// rebuilt at the end so Equals matches the values just read.
		/// </summary>
		public bool XmlRead(XmlNode node) {
			if(node.Name.ToLower().Equals(DeviceApplication.XMLNODENAME)) {
				name = XmlHelper.GetAttribute(node, "name", "");
				profileId = XmlHelper.GetAttribute(node, "pid", "");
				version = XmlHelper.GetAttribute(node, "ver", "");
                category = XmlHelper.GetAttribute(node, "category", "");
				size = XmlHelper.GetAttributeAsLong(node, "size", 0);
				system = XmlHelper.GetAttributeAsBool(node, "system", false);
				attributes = (ApplicationAttributes)XmlHelper.GetAttributeAsInt(node, "attrib", 0);
				created = XmlHelper.GetAttributeAsLong(node, "created", 0);
                // A null default makes it possible to tell an absent "id" attribute apart from an
                // empty one; only an absent one falls back to the element text.
                id = XmlHelper.GetAttribute(node, "id", null);
                if (id == null)
                    id = node.InnerText.NotNull();

                InstallDate = XmlHelper.GetAttributeAsLong(node, "installdate", 0);
                LastUpdated = XmlHelper.GetAttributeAsLong(node, "lastupdated", 0);
                LastTimeUsed = XmlHelper.GetAttributeAsLong(node, "lasttimeused", 0);
                LastMonthUsage = XmlHelper.GetAttributeAsInt(node, "lastmonthusage", 0);
                TimeInForeground = XmlHelper.GetAttributeAsLong(node, "timeinforeground", 0);

				this.checksum = GetChecksum();
				return true;
			}
			return false;
		}
		
		public override string ToString() 
		{
			// Gives name, then id in brackets, then version after an underscore, then attributes
			// in parentheses, e.g. "Mail[m1]_2.0(...)".
			return string.Format("{0}[{3}]_{1}({2})", name, version, attributes.ToString(), id);
		}

		private uint GetChecksum()
		{
			return CalculateChecksum(id, version, profileId);
		}

		/// <summary>
		/// Each part is null-guarded and lowercased, then joined with '#', so id "App", version
		/// "1.0", profile "P1" hash the text "app#1.0#p1"; the separator keeps "a"+"bc" apart from
		/// "ab"+"c".
		/// </summary>
		public static uint CalculateChecksum(string id, string version, string profileid)
		{
			return Crc32.GetStringCRC32(string.Format("{0}#{1}#{2}", id.NotNull().ToLower(), version.NotNull().ToLower(), profileid.NotNull().ToLower()), Encoding.UTF8);
		}

        /// <summary>
        /// Goes through the main constructor, which recomputes the checksum, and then copies the
        /// extra store and usage properties in an object initializer.
        /// </summary>
        public object Clone()
        {
            return new DeviceApplication(this.storageId, name, version, this.id, this.profileId,
                this.Attributes, this.size, this.system, this.created, this.masterId)
            {
                Publisher = Publisher,
                Origin = Origin,
                BuildNumber = this.buildNumber,
                PublishDate = publishDate,
                StoreCountries = storeCountries,
                BundleSize = bundleSize,                
                Categories = categories,
                Permissions = permissions,
                LowestOS = lowestOS,
                HighestOS = highestOS,
                InApp = inApp,
                FormFactor = formFactor,
                InstallDate = this.InstallDate,
                LastUpdated = this.LastUpdated,
                LastTimeUsed = this.LastTimeUsed,
                LastMonthUsage = this.LastMonthUsage,
                TimeInForeground = this.TimeInForeground
            };
        }
    }

	/// <summary>
	/// A memory card or storage volume with free and total sizes in the units the caller uses; its
	/// name is written under the "path" attribute.
	/// </summary>
	public class DeviceMemoryCard : IXmlReadWrite, ICloneable
	{
		public static string XMLNODENAME = "memcard";
		
		private int storageId;
		private string name = "";
		private long free;
		private long total;
		private MemcardAttribute attrib;
		
		public DeviceMemoryCard() : base()
		{
		}
		
		public DeviceMemoryCard(int storageId, string name, long free, long total, MemcardAttribute attrib)
		{
			this.storageId = storageId;
			this.name = name;
			this.free = free;
			this.total = total;
			this.attrib = attrib;
		}
		
		
		public DeviceMemoryCard(XmlNode node)
		{
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		
		public int StorageId { get { return storageId; } set { storageId = value; } }
		public string Name { get { return name; } set { name = value; } }
		public long Free { get { return free; } set { free = value; } }
		public long Total { get { return total; } set { total = value; } }
		public MemcardAttribute Attributes { get { return attrib; } set { attrib = value; } }
		
		public string XmlNodeName { get { return DeviceMemoryCard.XMLNODENAME; } }
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			XmlElement node = doc.CreateElement(DeviceMemoryCard.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "path", name);
			XmlHelper.AppendAttribute(doc, node, "free", free.ToString());
			XmlHelper.AppendAttribute(doc, node, "total", total.ToString());
			XmlHelper.AppendAttribute(doc, node, "attributes", attrib.ToString());
			return node;
		}
		
		/// <summary>
		/// Int64.Parse and Enum.Parse throw on text that is not a number or a MemcardAttribute
		/// name, so a malformed attribute raises an exception rather than returning false.
		/// </summary>
		public bool XmlRead(XmlNode node) {
			if(node.Name.ToLower().Equals(DeviceMemoryCard.XMLNODENAME)) {					
				name = XmlHelper.GetAttribute(node, "path", "");
				free = Int64.Parse(XmlHelper.GetAttribute(node, "free", "0"));
				total = Int64.Parse(XmlHelper.GetAttribute(node, "total", "0"));
				// The attributes are written with the enum's ToString, and Enum.Parse reads that
				// form back, including a comma-separated list of names.
				attrib = (MemcardAttribute)Enum.Parse(typeof(MemcardAttribute), XmlHelper.GetAttribute(node, "attributes", MemcardAttribute.none.ToString()));
				return true;
			}
			return false;
		}
		
		public override string ToString() 
		{
			return string.Format("{0} free={1} total={2} attrib={3}", name, free.ToString(), total.ToString(), attrib.ToString());
		}

        public object Clone()
        {
            return new DeviceMemoryCard(this.storageId, this.name, this.free, this.total, this.attrib);
        }

        /// <summary>
        /// Copies name, free, total and attributes from obj field by field and returns true if any
        /// differed; StorageId is left unchanged, so a stored card can be refreshed in place.
        /// </summary>
        public bool Update(DeviceMemoryCard obj)
        {
            bool changed = false;

            if (!name.Equals(obj.name))
            {
                name = obj.name;
                changed = true;
            }
            if (this.free != obj.free)
            {
                free = obj.free;
                changed = true;
            }
            if (this.total != obj.total)
            {
                total = obj.total;
                changed = true;
            }
            if (this.attrib != obj.attrib)
            {
                attrib = obj.attrib;
                changed = true;
            }

            return changed;
        }
    }
	
	/// <summary>
	/// A certificate identified by issuer, subject and expiry; its checksum is exposed but, unlike
	/// DeviceApplication, Equals is not overridden.
	/// </summary>
	public class DeviceCertificate : IXmlReadWrite, ICloneable, IDeviceItem
	{
		public static string XMLNODENAME = "cert";
		
		private int storageId;
		private string issuer = "";
		private string subject = "";
		private long expires;

		private uint checksum;

		public DeviceCertificate() : base()
		{
		}
		
		public DeviceCertificate(int storageId, string issuer, string subject, long expires)
		{
			this.storageId = storageId;
			this.issuer = issuer;
			this.subject = subject;
			this.expires = expires;
			this.checksum = GetChecksum();
		}


		public DeviceCertificate(XmlNode node)
		{
			if (!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public uint Checksum
		{
			get { return checksum; }
		}

		/// <summary>
		/// Valid when at least one of issuer or subject has content; expiry is not checked.
		/// </summary>
		public bool IsValid()
		{
			return issuer.HasContent() || subject.HasContent();
		}

		public int StorageId { get { return storageId; } set { storageId = value; } }
		public string Issuer { get { return issuer; } }
		public string Subject { get { return subject; } }
		public long Expires { get { return expires; } }
		
		public string XmlNodeName { get { return DeviceCertificate.XMLNODENAME; } }
		/// <summary>
		/// Issuer and expiry are attributes, while the subject is a child element's text, which
		/// XmlRead reads back with GetElementInnerText.
		/// </summary>
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			XmlElement node = doc.CreateElement(DeviceCertificate.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "issuer", issuer);
			XmlHelper.AppendElementInnerText(doc, node, "subject", subject);
			XmlHelper.AppendAttribute(doc, node, "expires", expires.ToString());
			return node;
		}
		
		public bool XmlRead(XmlNode node) {
			if (node.Name.ToLower().Equals(DeviceCertificate.XMLNODENAME)) {
				issuer = XmlHelper.GetAttribute(node, "issuer");
				// long.Parse throws on a non-numeric "expires" value; a missing attribute reads as
				// 0.
				expires = long.Parse(XmlHelper.GetAttribute(node, "expires", "0"));	
				subject = XmlHelper.GetElementInnerText(node, "subject", "");

                this.checksum = GetChecksum();
                return true;
			}
			return false;
		}
		
		public override string ToString() 
		{
			return string.Format("{0} issuer={1} subject={2} expires={3}", DeviceCertificate.XMLNODENAME, issuer, subject, expires.ToString());
		}

        private uint GetChecksum()
        {
            return CalculateChecksum(issuer, subject, expires);
        }

        /// <summary>
        /// Issuer and subject are lowercased and null-guarded, and expiry goes in as a decimal
        /// number: issuer "CA", subject "Dev", expiry 100 hash "ca#dev#100".
        /// </summary>
        public static uint CalculateChecksum(string issuer, string subject, long expires)
        {
            return Crc32.GetStringCRC32(string.Format("{0}#{1}#{2}", issuer.NotNull().ToLower(), subject.NotNull().ToLower(), expires), Encoding.UTF8);
        }

        public object Clone()
        {
            return new DeviceCertificate(storageId, issuer, subject, expires);
        }
    }
	
	/// <summary>
	/// A device profile with identity, display data, an optional icon and a list of Metadata
	/// sections; every method that touches the list locks on the list itself.
	/// </summary>
	public class DeviceProfile : IXmlReadWrite, ICloneable
	{
		/// <summary>
		/// Section names that callers pass to GetMetadata and GetValue; the lookup ignores case.
		/// </summary>
		public static class Constants {
			public const string SectionRegistration = "registration";
			public const string SectionInterface = "interface";
			public const string SectionUI = "ui";
			public const string SectionImplements = "implements";
			public const string SectionGeneral = "general";
			public const string SectionSession = "session";
			public const string SectionSelection = "selection";
		}
		
		public static string XMLNODENAME = "deviceprofile"; 
		
		private string name ;
		private string displayname;
		private string id;
		private int flagId;
		private string description;
		private bool enabled;
		
		private System.Drawing.Icon icon;
		
		private SafeLong storageId = new SafeLong(0L);
		private List<Metadata> metaList = new List<Metadata>();
		
		public DeviceProfile()  : base()
		{
		}
		
		/// <summary>
		/// Builds an enabled profile with a freshly generated id; StorageId keeps its initial 0.
		/// </summary>
		public static DeviceProfile New(string name, string displayname, int flagId, string description, System.Drawing.Icon icon)
		{
			DeviceProfile p = new DeviceProfile();
			p.id = StringUtil.GuidToString(System.Guid.NewGuid());
			p.name = name;
			p.displayname = displayname;
			p.description = description;
			p.icon = icon;
			p.flagId = flagId;
			p.enabled = true;

			return p;
		}

		public DeviceProfile(XmlNode node)
		{
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		
		public override string ToString() 
		{
            return string.Format("{0} [{1}] {2} {3}", name, id, description, enabled ? "" : "DISABLED");
		}
		
		/// <summary>
		/// When a section of the same name already exists, the new one is merged into it through
		/// UpdateMetadata instead of being added; the lookup and the add happen under separate
		/// locks.
		/// </summary>
		public void SetMetadata(Metadata meta)
		{
			Metadata tmpMeta = GetMetadata(meta.Name);
			if(tmpMeta != null) 
			{
				tmpMeta.UpdateMetadata(meta, true);
				return;
			}
			
			lock(metaList) {
				metaList.Add(meta);
			}
		}
		
		public void ClearMetadata()
		{
			lock(metaList) {
				metaList.Clear();
			}
		}

		/// <summary>
		/// Unlike the single-section overload, this appends the whole list without merging, so
		/// sections with the same name can end up side by side and GetMetadata(string) returns the
		/// first of them.
		/// </summary>
		public void SetMetadata(List<Metadata> list)
		{
			if(list != null) {
				lock(metaList) {
					metaList.AddRange(list);
				}
			}
		}
		
		/// <summary>
		/// The early return is needed: removing from a List during foreach and then moving on would
		/// throw InvalidOperationException. Only the first section with a matching name
		/// (case-sensitive) is removed.
		/// </summary>
		public void RemoveMetadata(Metadata meta)
		{
			lock(metaList) {
				foreach(Metadata tmp in metaList) {
					if(tmp.Name.Equals(meta.Name)) {
						metaList.Remove(tmp);
						return;
					}
				}
			}
		}
		
		/// <summary>
		/// Returns a copy of the list, taken under the lock, or null (not an empty array) when
		/// there are no sections.
		/// </summary>
		public Metadata[] GetMetadata()
		{
			Metadata[] arr = null;
			lock(metaList) {
				if(metaList.Count > 0) {
					arr = metaList.ToArray();
				}
			}
			
			return arr;
		}
		
		/// <summary>
		/// Matches the section name ignoring case and returns the first match, or null when there
		/// is none.
		/// </summary>
		public Metadata GetMetadata(string section)
		{
			Metadata meta = null;
			lock(metaList) {
				foreach(Metadata tmp in metaList) {
					if(tmp.Name.Equals(section, StringComparison.CurrentCultureIgnoreCase)) {
						meta = tmp;
						break;
					}
				}
			}
			return meta;
		}

		public string GetValue(string section, string key) 
		{
			string retVal = null;
			Metadata meta = GetMetadata(section);
			if(meta != null) {
				retVal = meta.GetValue(key);
			}
			return retVal;
		}

		/// <summary>
		/// The default applies only when the section or key is missing; a null default leaves the
		/// result null.
		/// </summary>
		public string GetValue(string section, string key, string defaultValue) 
		{			
			string retVal = GetValue(section, key);
			if (retVal == null && defaultValue != null)
				retVal = defaultValue;

			return retVal;
		}
		
		public string[] GetListValue(string section, string key) 
		{
			string[] retValArr = null;
			Metadata meta = GetMetadata(section);
			if(meta != null) {
				retValArr = meta.GetListValue(key);
			}
			return retValArr;
		}

		public string[] GetListValue(string section, string key, string[] defaultValue) 
		{			
			string[] retValArr = GetListValue(section, key);
			if (retValArr == null && defaultValue != null)
				retValArr = defaultValue;
			
			return retValArr;
		}
		
		public long StorageId { get { return storageId.Value; } set { storageId.Value = value; } }
		/// <summary>
		/// Setting the name also fills DisplayName when that has no content yet, so a profile
		/// always has something to show.
		/// </summary>
		public string Name { get { return name; } set { name = value; if (!displayname.HasContent()) displayname = name; } }
		public string DisplayName { get { return displayname; } set { displayname = value; } }
		public string Id { get { return id; } set { id = value; } }
		public int FlagId { get { return flagId; } set { flagId = value; } }
		public string Description { get { return description; } set { description = value; } }
		public bool Enabled { get { return enabled; } set { enabled = value; } }
		public Icon Icon { get { return icon; } set { icon = value; } }
		
		public string XmlNodeName { get { return DeviceProfile.XMLNODENAME; } }
		
		/// <summary>
		/// The icon goes into an "icon" child as Base64 and each Metadata section is appended as a
		/// full child element, in list order.
		/// </summary>
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = doc.CreateElement(DeviceProfile.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "id", this.id);
			XmlHelper.AppendAttribute(doc, node, "fid", this.flagId.ToString());
			XmlHelper.AppendAttribute(doc, node, "name", this.name);
			XmlHelper.AppendAttribute(doc, node, "dname", this.displayname);
			XmlHelper.AppendAttribute(doc, node, "description", this.description);
			XmlHelper.AppendAttribute(doc, node, "enabled", this.enabled.ToString());

			if (this.icon != null) 
			{
				XmlHelper.AppendElementInnerText(doc, node, "icon", this.GetIconBase64());
			}

			lock(this.metaList)
			{
				foreach(Metadata tmp in this.metaList)
					node.AppendChild(tmp.XmlWrite(doc, XmlWriteType.Full));
			}
			
			return node;
		}
		
		/// <summary>
		/// The metadata list is cleared before the name check, so a node with the wrong name still
		/// empties the list. The element name is matched case-sensitively here, unlike the other
		/// records.
		/// </summary>
		public bool XmlRead(XmlNode node)
		{
			this.metaList.Clear();
			if(node.Name.Equals(DeviceProfile.XMLNODENAME))
			{
				this.id = XmlHelper.GetAttribute(node, "id");
				this.flagId = XmlHelper.GetAttributeAsInt(node, "fid", 0);
				this.name = XmlHelper.GetAttribute(node, "name");
				// A missing "dname" falls back to the name that was just read, which is why the
				// name is read first.
				this.displayname = XmlHelper.GetAttribute(node, "dname", this.name);
				this.description = XmlHelper.GetAttribute(node, "description");
				// A missing "enabled" attribute means enabled; any text other than true or false
				// (in any case) makes Boolean.Parse throw.
				this.enabled = Boolean.Parse(XmlHelper.GetAttribute(node, "enabled", "True"));
				
				foreach(XmlNode child in node.ChildNodes)
				{
					if(child.Name.Equals("icon"))
					{
						this.SetIconBase64(child.InnerText);
					}
					else if(child.Name.Equals(Metadata.XMLNODENAME))
					{
						lock(this.metaList) {
							this.metaList.Add(new Metadata(child));
						}
					}
				}
				return true;
			} 

			return false;
		}
		
		/// <summary>
		/// Saves the icon to memory and encodes the bytes; returns null when there is no icon.
		/// </summary>
		public string GetIconBase64() 
		{
			string str = null;
			if (icon != null) {
				using (MemoryStream ms = new MemoryStream()) {
					icon.Save(ms);
					str = Convert.ToBase64String(ms.ToArray());
				}
			}
						
			return str;
		}
		
		/// <summary>
		/// Convert.FromBase64String throws FormatException on text that is not valid Base64, so one
		/// bad icon element stops the whole XmlRead.
		/// </summary>
		public void SetIconBase64(string base64String) 
		{
			using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64String))) {
				icon = new Icon(ms);
			}
		}
		
		/// <summary>
		/// Copies the identity and display fields, clones the icon, and clones each metadata
		/// section, adding it through SetMetadata so sections with the same name are merged.
		/// StorageId is not copied, so the clone starts at 0.
		/// </summary>
		public object Clone() 
		{
			DeviceProfile newDeviceProfile = new DeviceProfile();

			newDeviceProfile.name = this.name;
			newDeviceProfile.displayname = this.displayname;
			newDeviceProfile.id = this.id;
			newDeviceProfile.description = this.description;
			newDeviceProfile.icon = this.icon != null ? (System.Drawing.Icon)this.icon.Clone() : null;
			newDeviceProfile.enabled = this.enabled;
			newDeviceProfile.flagId = this.flagId;
			
			foreach(Metadata tmp in this.metaList)
				newDeviceProfile.SetMetadata((Metadata)tmp.Clone());

			return newDeviceProfile;
		}
	}

	/// <summary>
	/// The operating system as name, version, platform and language; the name is the element text
	/// and the rest are attributes.
	/// </summary>
	public class DeviceOS : ICloneable, IXmlReadWrite
	{
		public const string XMLNODENAME = "os";
		private int storageId;
		private string name;
		private string version;
		private string platform;
		private string language;

		public DeviceOS() : base()
		{
		}
		
		public DeviceOS(int storageId, string name, string version, string platform, string language)
		{
			this.storageId = storageId;
			this.name = name;
			this.version = version;
			this.platform = platform;
			this.language = language;
		}
		
		public DeviceOS(XmlNode node)
		{
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		
		public int StorageId { get { return storageId; } set { storageId = value; } }
		public string Name { get { return name; } set { name = value; } }
		public string Version { get { return version; } set { version = value; } }
		public string Platform { get { return platform; } set { platform = value; } }
		public string Language { get { return language; } set { language = value; } }
		
		public string XmlNodeName { get { return DeviceOS.XMLNODENAME; } }
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			XmlElement node = doc.CreateElement(this.XmlNodeName);
			XmlHelper.AppendAttribute(doc, node, "version", version);
			XmlHelper.AppendAttribute(doc, node, "platform", platform);
			XmlHelper.AppendAttribute(doc, node, "language", language);
			node.InnerText = name;
			return node;
		}
		
		public bool XmlRead(XmlNode node) {
			if(node.Name.ToLower().Equals(this.XmlNodeName)) {
				name = node.InnerText;
				version = XmlHelper.GetAttribute(node, "version");
				platform = XmlHelper.GetAttribute(node, "platform");
				// Only language gets an empty default; version and platform are read without one.
				language = XmlHelper.GetAttribute(node, "language", "");
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Casts obj and compares its four fields with this object's fields through the overload
		/// below.
		/// </summary>
		public override bool Equals(object obj) 
		{
			DeviceOS d = ((DeviceOS)obj);
			return Equals(d.Name, d.Platform, d.Version, d.language);
		}
		
		/// <summary>
		/// The name is compared with string.Equals on the argument, while the other three use
		/// object.Equals, so two nulls count as equal.
		/// </summary>
		public bool Equals(string name, string platform, string version, string language)
		{
			if(name.Equals(this.name) && object.Equals(platform, this.platform) && object.Equals(version, this.version) && object.Equals(language, this.language) )
				return true;

			return false;
		}

		/// <summary>
		/// Adds the hash codes of the non-null fields, using the same four fields that Equals
		/// compares, so equal objects hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			int result = 0;

			if (name != null)
				result += name.GetHashCode();

			if (version != null)
				result += version.GetHashCode();

			if (platform != null)
				result += platform.GetHashCode();

			if (language != null)
				result += language.GetHashCode();

			return result;
		}
		
		public object Clone()
		{
			return new DeviceOS(storageId, name, version, platform, language);
		}
	}
}
