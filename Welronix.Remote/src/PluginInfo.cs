/*
 * Describes a plugin, with its name, signature, version, enabled flag and an array of method
 * descriptions, and converts it to and from binary serialization and a "plugininfo" XML element.
 * In XML, each method's own XmlWrite output is nested under a "methods" child. XmlRead rebuilds
 * the methods from "methods/MethodInfo" nodes as MethodInfo objects, whatever IMethodInfo type was
 * written.
 */
using System;
using Welronix.Xml;

namespace Welronix.Remote
{
	[Serializable]
	public class PluginInfo : IPluginInfo
	{
		private string name;
		
		private string signature;
		
		private string version;
		
		private bool enabled;

		/// <summary>
		/// May be null. XmlWrite then writes an empty "methods" element, and reading that back
		/// gives a zero-length array.
		/// </summary>
		private IMethodInfo[] methods;

		public PluginInfo()
		{
		}

		public PluginInfo(System.Xml.XmlNode node)
		{
			if (!XmlRead(node))
			{
				throw new Exception("Failed to read XmlNode!");
			}
		}

		protected PluginInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			this.name = info.GetString("name");
			this.signature = info.GetString("signature");
			this.version = info.GetString("version");
			this.enabled = info.GetBoolean("enabled");
			// A stored null leaves the methods null rather than casting it.
			object obj = info.GetValue("methods", typeof(Welronix.Remote.IMethodInfo[]));
			if(obj != null)
			{
				methods = (Welronix.Remote.IMethodInfo[])obj;
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
		public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("name", this.name);
			info.AddValue("signature", this.signature);
			info.AddValue("version", this.version);
			info.AddValue("enabled", this.enabled);
			info.AddValue("methods", this.methods, typeof(Welronix.Remote.IMethodInfo[]));
		} 

		public string Name
		{
			get
			{
				return name;
			}
			
			set
			{
				name = value;
			}
		}
		
		public string Signature
		{
			get
			{
				return signature;
			}
			
			set
			{
				signature = value;
			}
		}
		
		public string Version
		{
			get
			{
				return version;
			}
			
			set
			{
				version = value;
			}
		}
		
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			
			set
			{
				enabled = value;
			}
		}

		public IMethodInfo[] Methods
		{
			get
			{
				return methods;
			}
			
			set
			{
				methods = value;
			}
		}
		
		public override string ToString()
		{
			return this.name + " signature=" + signature + " ver=" + version;
		}
		
		public string XmlNodeName
		{
			get
			{
				return "plugininfo";
			}
		}
		
		public System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt)
		{
			System.Xml.XmlElement node = doc.CreateElement(this.XmlNodeName);

			XmlHelper.AppendAttribute(doc, node, "name", this.name);
			XmlHelper.AppendAttribute(doc, node, "signature", signature);
			XmlHelper.AppendAttribute(doc, node, "version", version);
			XmlHelper.AppendAttribute(doc, node, "enabled", enabled.ToString());
			System.Xml.XmlNode mnode = XmlHelper.AppendElement(doc, node, "methods");
			if (methods != null)
			{
				foreach(IMethodInfo m in methods)
				{
					// Each method is written with XmlWriteType.Type, whatever wt the caller
					// passed.
					mnode.AppendChild(m.XmlWrite(doc, XmlWriteType.Type));
				}
			}
			return node;
		}
		
		public bool XmlRead(System.Xml.XmlNode node)
		{
			if (node.Name.Equals(this.XmlNodeName))
			{
				this.name = XmlHelper.GetAttribute(node, "name");
                this.version = XmlHelper.GetAttribute(node, "version");
                this.signature = XmlHelper.GetAttribute(node, "signature");
                // bool.ToString writes "True" or "False", which round-trips here; any other text
                // makes bool.Parse throw.
                this.enabled = bool.Parse(XmlHelper.GetAttribute(node, "enabled"));
				// The path is relative to this node and matches child names exactly. When nothing
				// matches, the methods become a zero-length array.
				System.Xml.XmlNodeList mnodes = node.SelectNodes("methods/MethodInfo");
				if(mnodes != null)
				{
					methods = new IMethodInfo[mnodes.Count];
					for(int i=0; i<mnodes.Count; i++)
					{
						// Each node already has the name "MethodInfo", so it passes the name check
						// that MethodInfo's XML constructor applies.
						methods[i] = new MethodInfo(mnodes[i]);
					}
				}
				return true;
			}
			return false;
		}
	}
}
