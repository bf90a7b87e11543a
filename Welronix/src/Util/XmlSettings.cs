using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Reflection;
using System.Collections;
using Welronix.Xml;
using Welronix.Collection;

namespace Welronix.Util
{
	public class XmlSettings : Settings
	{
		private XmlNode appNode;
		private XmlNode currentNode;
		private bool readOnly;

		// PUBLIC

		/// <summary>
		/// Settings-type
		/// </summary>
		public override SettingsType ClassType { get{return SettingsType.XmlFile;} }

		/// <summary>
		/// Constructor
		/// </summary>
		public XmlSettings(string application, bool readOnly) : this(application,readOnly,true)
		{
		}
		
		/// <summary>
		/// Defaults to 2 for new documents; every instance reads it from the settings element, so
		/// the layout follows whatever the file declared.
		/// </summary>
		int version = 2;

		/// <summary>
		/// Constructor
		/// </summary>
		public XmlSettings(string application, bool readOnly, bool useFile)
		{
			// Initialize
			this.readOnly = readOnly;
			
			try		
			{
				// All instances share one static document, so loading and appending the
				// application node happen under the one static lock.
				lock (sLock)
				{
					// Load
					if (doc == null)
					{
						if (useFile)
						{
							// Default
							if (filename == null) filename = "Settings.xml";
							// Without a set directory, the file sits next to the module of this
							// assembly.
							if (directory == null) directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

							settingsfilepath = System.IO.Path.Combine(directory, filename);

							if (File.Exists(settingsfilepath))
							{
								rootNode = XmlHelper.GetElement(LoadXml(settingsfilepath, ref doc), "settings");
								// A file with no version attribute is treated as version 1, where
								// keys are element names rather than name attributes on "node"
								// elements.
								version = Int32.Parse(XmlHelper.GetAttribute(rootNode, "version", "1"));
							}
							else
							{
								doc = new XmlDocument();

								// A fresh document is always written in the current version
								// layout, with root element "welronix" holding "settings".
								XmlNode tmp = doc.CreateElement("welronix"); 
								doc.AppendChild(tmp);
								rootNode = XmlHelper.AppendElement(doc, tmp, "settings");
								XmlHelper.AppendAttribute(doc, rootNode, "version", version.ToString());
								needWrite = true;
							}

							if (rootNode != null)
							{
								// Start timer to save settings of needed
								if (!readOnly)
									timer = new System.Threading.Timer(new TimerCallback(TimerSaveCallback), settingsfilepath, 1000, 1000);
							}
							else
							{
								throw new Exception("Failed to read settings-xml (" + filename + ")");
							}
						}
						else
						{
							doc = new XmlDocument();

							XmlNode tmp = doc.CreateElement("welronix"); 
							doc.AppendChild(tmp);
							rootNode = XmlHelper.AppendElement(doc, tmp, "settings");
							XmlHelper.AppendAttribute(doc, rootNode, "version", version.ToString());
						}
					}

					version = Int32.Parse(XmlHelper.GetAttribute(rootNode, "version", "1"));

					// In read-only mode a missing application key throws rather than being
					// created.
					appNode = GetNode(rootNode,application,readOnly,SNodeType.Key);
					currentNode = appNode;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		public static bool MemoryOnly
		{
			get {return memOnly;}
			set {memOnly = value;}
		}

		/// <summary>
		/// Frees all resources that is/could be allocated, it is a real nice function to launch
		/// inside the destructor.
		/// </summary>
		public static void Release()
		{
			try		
			{
				lock (sLock)
				{
					// STOP timer and save memory-settings to disk
					if (timer != null)
					{
						// Flushes pending changes before the timer is disposed, so a change made
						// just before release is still saved.
						TimerSaveCallback(settingsfilepath);
						timer.Dispose();
						timer = null;
					}
					doc       = null;
					settingsfilepath    = null;
					rootNode = null;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Returns the full name
		/// </summary>
		public static string FullFilename {get {return settingsfilepath;}}

		/// <summary>
		/// Do backup or not
		/// </summary>
		public static bool Backup 
		{
			get {return backup;}
			set {backup = value;}		
		}

		/// <summary>
		/// Filename
		/// </summary>
		public static string Filename 
		{
			get {return filename;}
			// Only the first assignment takes effect until the value is cleared; NewFromFile sets
			// the field directly to change it.
			set {lock (sLock) {if (filename == null) filename = value;}}
		}
		
		/// <summary>
		/// Directory
		/// </summary>
		public static string Directory 
		{
			get {return directory;}
			set {lock (sLock) {if (directory == null) directory = value;}}
		}

		/// <summary>
		/// Load Xml
		/// </summary>
		protected XmlNode LoadXml(string xmlFile, ref XmlDocument doc)
		{
			doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(xmlFile);
			return doc.DocumentElement;
		}

		/// <summary>
		/// Callback for save
		/// Fix for backup: It TRIES to make backup every second, OTCH!
		/// </summary>
		static void TimerSaveCallback(object state)
		{
			try
			{
				// Save to disk and make backup
				if (needWrite && !memOnly)
				{
					SaveToFile(state as string);
				}
				return;
			}
			catch(Exception)
			{
				return;
			}
			finally
			{
				//Cleanup
				if (memOnly) needWrite = false;
			}
		}

		public static void SaveToFile(string filename)
		{
			// Save to disk
			if (doc != null)
			{
				// Locks sLock, the same lock the setters hold, so a save never sees the tree
				// while it is being edited.
				lock(sLock)
				{
					string xml = doc.OuterXml;

					if (StringUtil.HasContent(xml))
					{
						if (backup && File.Exists(filename))
						{
							// Backup with spare file
							String backupname = filename + "." + StringUtil.ToCompactDateString(DateTime.Now);

							// Remove old backup
							if (File.Exists(backupname))
								File.Delete(backupname);

							// Move to backup
							File.Copy(filename, backupname);
						}
					
						// Save
						File.WriteAllText(filename, xml);
					}

					needWrite = false;
				}
			}
		}

		public static XmlSettings NewFromFile(string sfilename, string sdir, string app, bool readOnly)		
		{
			app = StringUtil.NotNull(app);

			if (StringUtil.HasContent(sfilename) && StringUtil.HasContent(sdir))
			{
				// Release saves and drops the shared document, so every existing instance keeps
				// nodes from the old document.
				Release();
				stype = SettingsType.XmlFile;
				filename = sfilename;
				directory = sdir;

				return new XmlSettings(app, readOnly);
			}
			
			return null;
		}

		/// <summary>
		/// XPath for a version 2 node with the given name
		/// </summary>
		private static string NodeNameXPath(string name)
		{
			name = name ?? "";

			if (!name.Contains("'"))
				return "node[@name='" + name + "']";
			if (!name.Contains("\""))
				return "node[@name=\"" + name + "\"]";

			// Neither quote style can hold a name with both kinds of quote, so it is split at each
			// ' and rebuilt with concat(); for example a'b"c gives concat('a',"'",'b"c').
			return "node[@name=concat('" + name.Replace("'", "',\"'\",'") + "')]";
		}

		/// <summary>
		///Create node
		/// </summary>
		protected XmlNode CreateNode(XmlNode baseNode, string nodename, SNodeType nt)
		{
			switch (version)
			{
				case 2:
					return CreateNodeV2(baseNode, nodename, nt);
				default:
					return CreateNodeV1(baseNode, nodename, nt);
			}
		}

		private XmlNode CreateNodeV1(XmlNode baseNode, string nodename, SNodeType nt)
		{
			XmlNode node  = (XmlNode)XmlHelper.AppendElement(doc, baseNode, nodename);
			XmlHelper.AppendAttribute(doc, node, "ntype", nt.ToString());
			needWrite = true;
			return node;
		}

		private XmlNode CreateNodeV2(XmlNode baseNode, string nodename, SNodeType nt)
		{
			XmlNode node  = (XmlNode)XmlHelper.AppendElement(doc, baseNode, "node");
			XmlHelper.AppendAttribute(doc, node, "name", nodename);
			XmlHelper.AppendAttribute(doc, node, "ntype", nt.ToString());
			needWrite = true;
			return node;
		}

		/// <summary>
		/// Get node
		/// </summary>
		protected XmlNode GetNode(XmlNode baseNode, string nodeName, bool readOnly, SNodeType nt)
		{
			switch (version)
			{
				case 2:
					return GetNodeV2(baseNode, nodeName, readOnly, nt);
				default:
					return GetNodeV1(baseNode, nodeName, readOnly, nt);
			}
		}

		private XmlNode GetNodeV1(XmlNode baseNode, string nodeName, bool readOnly, SNodeType nt)
		{
			// In version 1 the key is used as an XPath expression, so names must be valid element
			// names.
			XmlNode n = baseNode.SelectSingleNode(nodeName);

			if (n == null)
			{
				if (!readOnly)
				{
					// Create new;
					n = CreateNode(baseNode,nodeName,nt);
				}
				else
				{
					throw new Exception("Node did not exist and readonly is set, nodeName="+nodeName);
				}
			}
			
			// Check node type
			SNodeType snt = GetNodeType(n);

			// A name already used by a value of another type, or by a key, is an error rather than
			// being replaced.
			if (snt != nt)
				throw new Exception("Found node but of wrong type, nodeName="+nodeName+" nodeType="+snt+" expectedNodeType="+nt);

			return n;
		}
		
		private XmlNode GetNodeV2(XmlNode baseNode, string nodeName, bool readOnly, SNodeType nt)
		{
			XmlNode n = baseNode.SelectSingleNode(NodeNameXPath(nodeName));

			if (n == null)
			{
				if (!readOnly)
				{
					// Create new;
					n = CreateNode(baseNode,nodeName,nt);
				}
				else
				{
					throw new Exception("Node did not exist and readonly is set, nodeName="+nodeName);
				}
			}
			
			// Check node type
			SNodeType snt = GetNodeType(n);

			if (snt != nt)
				throw new Exception("Found node but of wrong type, nodeName="+nodeName+" nodeType="+snt+" expectedNodeType="+nt);

			return n;
		}
		
		/// <summary>
		/// Get node
		/// </summary>
		protected bool IsNodeType(XmlNode node, SNodeType nt)
		{
			if (GetNodeType(node) == nt)
				return true;

			return false;
		}

		/// <summary>
		/// Get node type
		/// </summary>
		protected SNodeType GetNodeType(XmlNode node)
		{
			// Get node Type
			return (SNodeType)Enum.Parse(typeof(SNodeType), XmlHelper.GetAttribute(node, "ntype"));		
		}
		
		/// <summary>
		/// Sub-settings constructor
		/// </summary>
		private XmlSettings(XmlNode app, XmlNode current, string sub, bool readOnly)
		{
			// Initialize
			appNode     = app;
			this.readOnly = readOnly;
			
			try		
			{
				lock (sLock)
				{
					version = Int32.Parse(XmlHelper.GetAttribute(app.ParentNode, "version", "1"));

					// Must have sub-key
					if (sub != null)
						currentNode = GetNode(current,sub,readOnly,SNodeType.Key);
					else
						currentNode = app;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		public override Settings this[string subKey]
		{get{return new XmlSettings(appNode,currentNode,subKey,readOnly);}	}


		public override bool HasSubKey(string subKey)
		{
			bool ret = false;

			lock (sLock)
			{
				// Get node
				XmlNode node = version == 2 ? currentNode.SelectSingleNode(NodeNameXPath(subKey)) : currentNode.SelectSingleNode(subKey);

				if (node != null && IsNodeType(node, SNodeType.Key))
					ret = true;
			}
			return ret;
		}

		public override Settings App {get{return new XmlSettings(appNode,appNode,null,readOnly);}	}

		public XmlNode AppNode{get{return appNode;}}

		/// <summary>
		/// GetSubKeys
		/// </summary>		
		public override string[] GetSubKeys()
		{
			ArrayList al = new ArrayList();

			lock (sLock)
			{
				XmlNodeList nl = currentNode.ChildNodes;

				if (nl != null && nl.Count > 0)
				{
					foreach (XmlNode n in currentNode.ChildNodes)
					{
						if (IsNodeType(n, SNodeType.Key))
							al.Add(version == 2 ? XmlHelper.GetAttribute(n, "name") : n.Name);
					}
				}
			}
			
			// Returns null, not an empty array, when there are no subkeys.
			if (al.Count > 0)
				return (string[])al.ToArray(typeof(string));
			else
				return null;
		}

		public override void DeleteSubKey(string name)
		{
			lock (sLock)
			{
				// Passing readOnly=true makes a missing key throw instead of returning null.
				XmlNode node = GetNode(currentNode, name, true, SNodeType.Key);

				if (node != null)
				{
					// Remove node
					currentNode.RemoveChild(node);
					needWrite = true;
				}
			}
		}

		public override void DeleteSubKeyTree(string name)
		{
			DeleteSubKey(name);
		}


		/// <summary>
		/// Set value
		/// </summary>
		public override void SetValue(string name, object value, SNodeType nt)
		{
			lock (sLock)
			{
				SetValue(currentNode, name, value, nt);
			}
		}

		/// <summary>
		/// Set value
		/// </summary>
		protected void SetValue(XmlNode baseNode, string name, object value, SNodeType nt)
		{
			XmlNode node = GetNode(baseNode,name,readOnly, nt);

			// Save value
			if (nt == SNodeType.StrValue)
			{
				// String values are stored as CDATA so markup in the text is kept literally; the
				// text is cleared first to drop any old content.
				node.InnerText = "";
				node.AppendChild(doc.CreateCDataSection(value.ToString()));
			}
			else
			{
				node.InnerText = value.ToString();
			}
			needWrite = true;
		}

		/// <summary>
		/// Get value
		/// </summary>
		public override object GetValue(string name, SNodeType nt)
		{
			lock (sLock)
			{
				return GetValue(currentNode, name, nt);
			}
		}

		/// <summary>
		/// Get value
		/// </summary>
		protected object GetValue(XmlNode baseNode, string name, SNodeType nt)
		{
			object ret = null;

			// Get node
			XmlNode node = version == 2 ? baseNode.SelectSingleNode(NodeNameXPath(name)) : baseNode.SelectSingleNode(name);

			// A missing value returns null so the typed getters can fall back to their default.
			if (node != null)
			{
				// Check node
				SNodeType rnt = GetNodeType(node);
					
				if (rnt == nt)
				{
					ret = ToValue(node.InnerText, rnt);
				}
				else
				{
					throw new Exception("Found value but wrong nodetype, name="+name+" type="+rnt+" expected="+nt);
				}
			}

			return ret;
		}

		/// <summary>
		/// Return values
		/// </summary>
		public override Pair<string, Pair<SNodeType, object>>[] GetValues()
		{
			ArrayList al = new ArrayList();
			
			lock (sLock)
			{
				XmlNodeList nl = currentNode.ChildNodes;

				if (nl != null && nl.Count > 0)
				{
					foreach (XmlNode n in currentNode.ChildNodes)
					{
						// Every child must carry an ntype attribute, otherwise the enum parse
						// fails.
						SNodeType nt = GetNodeType(n);
					
						if (nt != SNodeType.Key)
						{
							if (version == 2)
							{
								al.Add(new Pair<string, Pair<SNodeType, object>> (XmlHelper.GetAttribute(n, "name"),new Pair<SNodeType, object>(nt, ToValue(n.InnerText, nt))));
							}
							else
							{
								al.Add(new Pair<string, Pair<SNodeType, object>>(n.Name, new Pair<SNodeType, object>(nt, ToValue(n.InnerText, nt))));
							}
						}
					}
				}
			}

			if (al.Count > 0)
				return (Pair<string, Pair<SNodeType, object>>[])al.ToArray(typeof(Pair<string, Pair<SNodeType, object>>));
			else
				return null;		
		}

		/// <summary>
		/// Delete value
		/// </summary>
		public override void DeleteValue(string name)
		{
			lock (sLock)
			{
				// Get node
				XmlNode node = version == 2 ? currentNode.SelectSingleNode(NodeNameXPath(name)) : currentNode.SelectSingleNode(name);

				if (node != null)
				{
					SNodeType nt = GetNodeType(node);
						
					// Keys are left alone here; they are removed with DeleteSubKey.
					if (nt != SNodeType.Key)
					{
						// Ok remove it
						currentNode.RemoveChild(node);
						needWrite = true;
					}
				}
			}
		}

		protected object ToValue(string value, SNodeType nt)
		{
			object ret = null;

			switch (nt)
			{
				case SNodeType.StrValue:
				// Strings beginning with the encryption header are decrypted on read.
				if (StringUtil.HasContent(value) && value.StartsWith(ENCRYPTION_HEADER))
					ret = DecryptString(value);
				else
					ret = value;
				break;
				case SNodeType.BoolValue:
					ret = Boolean.Parse(value);
				break;
				case SNodeType.IntValue:
					ret = Int32.Parse(value);
				break;
				case SNodeType.Int64Value:
					ret = Int64.Parse(value);
				break;
				default:
					throw new Exception("Illegal valuetype");
			}

			return ret;
		}

		/// <summary>
		/// Set string
		/// </summary>
		public override void SetString(string name, string value)
		{
			lock (sLock)
			{
				SetValue(currentNode, name, value, SNodeType.StrValue);
			}
		}

		/// <summary>
		/// Get string
		/// </summary>
		public override string GetString(string name, string defaultValue, bool setDefaultValue)
		{
			object ret = null;

			lock (sLock)
			{
				ret = GetValue(currentNode, name, SNodeType.StrValue);

				if (ret == null)
				{
					ret = defaultValue;

					// Do we want to set default value also
					if (defaultValue != null & setDefaultValue)
						SetValue(currentNode, name, defaultValue, SNodeType.StrValue);
				}
			}
			
			return (string)ret;			
		}

		/// <summary>
		/// Set int
		/// </summary>
		public override void SetInt(string name, int value)
		{
			lock (sLock)
			{
				SetValue(currentNode, name, value.ToString(), SNodeType.IntValue);
			}
		}
	
		/// <summary>
		/// Set int
		/// </summary>
		public override void SetInt(string name, string value)
		{
			SetInt(name, value, false);
		}
	
		/// <summary>
		/// Set int
		/// </summary>
		public override void SetInt(string name, string value, bool throwException)
		{
			try
			{
				int i = Int32.Parse(value);
				
				lock (sLock)
				{
					SetValue(currentNode, name, i.ToString(), SNodeType.IntValue);
				}
			}
			catch(Exception e)
			{
				// When throwException is false, an unparsable value is ignored and the old value
				// is kept.
				if (throwException)
					throw e;
			}
		}
	
		/// <summary>
		/// Get int
		/// </summary>
		public override int GetInt(string name)
		{
			return GetInt(name, 0, false);
		}

		/// <summary>
		/// Get int
		/// </summary>
		public override int GetInt(string name, int defaultValue)
		{
			return GetInt(name, defaultValue, false);
		}
		
		/// <summary>
		/// Get int
		/// </summary>
		public override int GetInt(string name, int defaultValue, bool setDefaultValue)
		{
			object ret = null;

			lock (sLock)
			{
				ret = GetValue(currentNode, name, SNodeType.IntValue);

				if (ret == null)
				{
					ret = defaultValue;

					// Do we want to set default value also
					if (setDefaultValue)
						SetValue(currentNode, name, defaultValue, SNodeType.IntValue);
				}
			}
			
			return (int)ret;			
		}

		/// <summary>
		/// Set long
		/// </summary>
		public override void SetInt64(string name, long value)
		{
			lock (sLock)
			{
				SetValue(currentNode, name, value.ToString(), SNodeType.Int64Value);
			}
		}
	
		/// <summary>
		/// Get long
		/// </summary>
		public override long GetInt64(string name)
		{
			return GetInt64(name,0,false);
		}
		
		/// <summary>
		/// Get long
		/// </summary>
		public override long GetInt64(string name, long defaultValue)
		{
			return GetInt64(name, defaultValue, false);
		}
		
		/// <summary>
		/// Get long
		/// </summary>
		public override long GetInt64(string name, long defaultValue, bool setDefaultValue)
		{
			object ret = null;

			lock (sLock)
			{
				ret = GetValue(currentNode, name, SNodeType.Int64Value);

				if (ret == null)
				{
					ret = defaultValue;

					// Do we want to set default value also
					if (setDefaultValue)
						SetValue(currentNode, name, defaultValue, SNodeType.Int64Value);
				}
			}
			
			return (long)ret;			
		}


		/// <summary>
		/// Set bool
		/// </summary>
		public override void SetBool(string name, bool value)
		{
			lock (sLock)
			{
				SetValue(currentNode, name, value, SNodeType.BoolValue);
			}
		}
	
		/// <summary>
		/// Get bool
		/// </summary>
		public override bool GetBool(string name)
		{
			return GetBool(name, false, false);
		}
		
		/// <summary>
		/// Get boolean
		/// </summary>
		public override bool GetBool(string name, bool defaultValue)
		{
			return GetBool(name,defaultValue,false);
		}
		
		/// <summary>
		/// Get boolean
		/// </summary>
		public override bool GetBool(string name, bool defaultValue, bool setDefaultValue)
		{
			object ret = null;

			lock (sLock)
			{
				ret = GetValue(currentNode, name, SNodeType.BoolValue);

				if (ret == null)
				{
					ret = defaultValue;

					// Do we want to set default value also
					if (setDefaultValue)
						SetValue(currentNode, name, defaultValue, SNodeType.BoolValue);
				}
			}
			
			return (bool)ret;			
		}



		// PRIVATE
		// Statics
		private static string settingsfilepath			 = null;
		private static string directory			 = null;
		private static string filename			 = null;
		private static XmlNode rootNode		 = null;
		private static XmlDocument doc			 = null;
		private static System.Threading.Timer timer	 = null;
		private static bool needWrite    = false;
		private static Object sLock      = new Object();
		private static bool memOnly       = false;
		private static bool backup					 = true;
	}
}
