using System;
using System.IO;
using System.Xml;

using Welronix.Common;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Update
{
	/// <summary>
	/// Provides update package description. 
	/// </summary>
	public class UpdatePackage : IXmlReadWrite
	{
		/// <summary>
		/// Element name written by XmlWrite and matched by XmlRead after lowercasing, so it must
		/// stay lowercase or no node will ever be read back.
		/// </summary>
		public static string XMLNODENAME = "updatepkg";
		private string id;
		private int storageId;
		private string application;
		private string name;
		private string description;
		private string version;
		private string minVersion;
		private Severity severity;
		private string filename;
		private string path;
		private long created;
		private bool silentInstall;
		private bool autoInstall;
		private UpdateType updateType;

		public UpdatePackage()
		{
		}

		/// <summary>
		/// Builds the package from XML and throws when the node name does not match, so a caller
		/// never gets a half-filled object from a wrong node.
		/// </summary>
		public UpdatePackage(XmlNode node)
		{
			if (!XmlRead(node))
			{
				throw new Exception("Failed to read XmlNode!");
			}
		}
        
		public override string ToString()
		{
			// Example: "Patch for Agent v2.1 (High) [abc]"; null fields print as empty text.
			return string.Format("{0} for {1} v{2} ({3}) [{4}]", name, application, version, severity.ToString(), id);
		}


		#region properties
		/// <summary>
		/// Gets or sets the ID of update pagkage.
		/// </summary>
		public string Id
		{
			get
			{
				return this.id; 
			}
			set
			{
				this.id = value; 
			}
		}

		/// <summary>
		/// Gets or sets the database storage ID of update package.
		/// </summary>
		public int StorageId
		{
			get
			{
				return this.storageId; 
			}
			set
			{
				this.storageId = value; 
			}
		}

		/// <summary>
		/// Gets or sets the name of update package.
		/// </summary>
		public string Name
		{
			get
			{
				return this.name; 
			}
			set
			{
				this.name = value; 
			}
		}

		/// <summary>
		/// Gets or sets the application to which update pertrains.
		/// </summary>
		public string Application
		{
			get
			{
				return this.application; 
			}
			set
			{
				this.application = value; 
			}
		}

		/// <summary>
		/// Gets or sets the description of update package.
		/// </summary>
		public string Description
		{
			get
			{
				return this.description; 
			}
			set
			{
				this.description = value; 
			}
		}

		/// <summary>
		/// Gets or sets version to which update relates.
		/// </summary>
		public string Version
		{
			get
			{
				return this.version; 
			}
			set
			{
				this.version = value; 
			}
		}

		/// <summary>
		/// Gets os sets the min version required to apply update. If version
		/// in pkg is not satisfied then update failed.
		/// </summary>
		public string MinVersion
		{
			get
			{
				return this.minVersion; 
			}
			set
			{
				this.minVersion = value; 
			}
		}

		/// <summary>
		/// Gets or sets the severity of update.
		/// </summary>
		public Severity Severity
		{
			get
			{
				return this.severity; 
			}
			set
			{
				this.severity = value; 
			}
		}

		/// <summary>
		/// Gets or sets the type of update.
		/// </summary>
		public UpdateType UpdateType
		{
			get
			{
				return this.updateType; 
			}
			set
			{
				this.updateType = value; 
			}
		}

		/// <summary>
		/// Gets or sets the filename of the update package file.
		/// </summary>
		public string Filename
		{
			get
			{
				return this.filename; 
			}
			set
			{ 
				this.filename = value; 
			}
		}

		/// <summary>
		/// Gets or sets the filesystem path to the update package.
		/// </summary>
		public string Path
		{
			get
			{
				return this.path; 
			}
			set
			{
				this.path = value; 
			}
		}

		/// <summary>
		/// Gets or sets the creation time of udpate package.
		/// </summary>
		public long Created
		{
			get
			{
				return this.created; 
			}
			set
			{
				this.created = value; 
			}
		}

		/// <summary>
		/// Gets or sets value indicating whether udpate should be applied automatically if
		/// no user interaction.
		/// </summary>
		public bool AutoInstall
		{
    		get
			{
				return this.autoInstall;
			}
			set
			{
				this.autoInstall = value;
			}
		}

		/// <summary>
		/// Gets or sets value indicating whether udpate should be applied silently w/o user interaction.
		/// </summary>
		public bool SilentInstall
		{
    		get
			{
				return this.silentInstall;
			}
			set
			{
				this.silentInstall = value;
			}
		}
		#endregion




		#region IXmlReadWrite Members
		public string XmlNodeName
		{
			get
			{
				return XMLNODENAME;
			}
		}

		/// <summary>
		/// Creates XmlNode representing this object.
		/// </summary>
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			// Attributes are written as strings; bools and enums use ToString so XmlRead can parse
			// them back with Boolean.Parse and Enum.Parse.
			XmlNode node = doc.CreateElement(XMLNODENAME);

			// att
			XmlHelper.AppendAttribute(doc, node, "id", this.id);
			XmlHelper.AppendAttribute(doc, node, "name", this.name);
			XmlHelper.AppendAttribute(doc, node, "application", this.application);
			XmlHelper.AppendAttribute(doc, node, "description", this.description);
			XmlHelper.AppendAttribute(doc, node, "auto", this.autoInstall.ToString());
			XmlHelper.AppendAttribute(doc, node, "silent", this.silentInstall.ToString());
			XmlHelper.AppendAttribute(doc, node, "version", this.version);
			XmlHelper.AppendAttribute(doc, node, "severity", this.severity.ToString());
			XmlHelper.AppendAttribute(doc, node, "updatetype", this.updateType.ToString());
			XmlHelper.AppendAttribute(doc, node, "filename", this.filename);
			XmlHelper.AppendAttribute(doc, node, "path", this.path);
			XmlHelper.AppendAttribute(doc, node, "minversion", this.minVersion);
			XmlHelper.AppendAttribute(doc, node, "created", this.created.ToString());
			XmlHelper.AppendAttribute(doc, node, "storageid", this.storageId.ToString());
   
			return node;
		}

		/// <summary>
		/// Reads XmlNode into object.
		/// </summary>
		public bool XmlRead(XmlNode node)
		{
			// The name check is case-insensitive only on the incoming side, and a non-matching
			// node returns false with the object left untouched.
			if (node.Name.ToLower().Equals(XMLNODENAME))
			{
				this.id = XmlHelper.GetAttribute(node, "id");
				this.name = XmlHelper.GetAttribute(node, "name");
				this.application = XmlHelper.GetAttribute(node, "application");
				this.filename = XmlHelper.GetAttribute(node, "filename");
				this.version = XmlHelper.GetAttribute(node, "version");
				this.description = XmlHelper.GetAttribute(node, "description");
				// Boolean.Parse and Enum.Parse take no default, so a node missing "silent",
				// "auto", "severity" or "updatetype" makes the read throw instead of returning
				// false.
				this.silentInstall = Boolean.Parse(XmlHelper.GetAttribute(node, "silent"));
				this.autoInstall = Boolean.Parse(XmlHelper.GetAttribute(node, "auto"));
				this.severity = (Severity)Enum.Parse(typeof(Severity), XmlHelper.GetAttribute(node, "severity"));
				this.updateType = (UpdateType)Enum.Parse(typeof(UpdateType), XmlHelper.GetAttribute(node, "updatetype"));
				// Only created, path, minversion and storageid have defaults, so XML written
				// before these attributes existed still reads, with created and storageid as 0 and
				// the strings empty.
				this.created = Int64.Parse(XmlHelper.GetAttribute(node, "created", "0"));
				this.path = XmlHelper.GetAttribute(node, "path", "");
				this.minVersion = XmlHelper.GetAttribute(node, "minversion", "");
				// Parsed as a 32-bit int; a stored value above Int32.MaxValue throws here.
				this.storageId = Int32.Parse(XmlHelper.GetAttribute(node, "storageid", "0"));
				return true;                
			}

			return false;
		}

		#endregion

	}
}
