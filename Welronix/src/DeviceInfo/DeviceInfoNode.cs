/*
 * Implements the tree node shared by device info sections. Flag bits mark a node as renderable,
 * rendered, log entry, template, sticky or logged, and the tree links come from ArchiveNode.
 * Lookups through GetDeviceInfoNode can render on access: QueryRender's sampling timers gate a
 * log-entry template, and once that template is logged, CloneNode builds a fresh sibling from a
 * new DeviceInfoRoot. Render walks the children of the nearest renderable node, and ToXml and
 * GetSize walk the same tree recursively. DropNonTemplateNodes resets flags and prunes or rebuilds
 * branches between logging passes.
 */
using System;
using System.Text;
using System.Xml;
using Welronix.Archive;

namespace Welronix.DeviceInfo
{
	/************************************************************************/
	/* Welronix.DeviceInfo.DeviceInfoNode                                    */
	/************************************************************************/
	/// <summary>
	/// Base class for device info archive nodes (templates)
	/// </summary>
	public abstract class DeviceInfoNode : ArchiveNode
	{
		//
		// Flags
		//
		public const int DIN_FLAG_NONE				= 0x00;
		/// <summary>
		/// Each flag is a distinct bit, so values combine with | and are tested with &amp;, as the
		/// Is... properties below do.
		/// </summary>
		public const int DIN_FLAG_RENDERABLE		= 0x01;
		public const int DIN_FLAG_RENDERED			= 0x02;
		public const int DIN_FLAG_LOGENTRY			= 0x04;
		public const int DIN_FLAG_TEMPLATE			= 0x08;
		public const int DIN_FLAG_STICKY			= 0x10;
		public const int DIN_FLAG_LOGGED			= 0x20;

		/// <summary>
		/// Flags of the section nodes: they render themselves.
		/// </summary>
		public static class esNodeState
		{
			/// <summary>
			/// Equal to the renderable bit, so passing it as a constructor flag makes a section
			/// render itself.
			/// </summary>
			public const int Other_Index = DIN_FLAG_RENDERABLE;
		}

		/// <summary>
		/// flags holds the DIN_FLAG_ bits, rendered holds the DateTime ticks recorded by SetLogged,
		/// and logInfo holds the sampling counters that QueryRender advances.
		/// </summary>
		protected int flags;
		protected long rendered;
		protected LogEntryInfo logInfo;

		protected DeviceInfoNode(string name, int flags)
			: base(name, null, NodeType.Any)
		{
			this.flags = flags;
		}

		public bool IsRenderable { get { return (flags & DIN_FLAG_RENDERABLE) > 0; } }

		/// <summary>
		/// Checks if a nearest renderable node was rendered. If it was - returns <B>true</B>, otherwise - <B>false</B>.
		/// If no renderable node found - returns <B>false</B>
		/// If a node was rendered, but not renderabled should be rendered again - use the Reset() method to reset the node.
		/// </summary>
		public bool IsRendered
		{ 
			// Climbs from this node through its parents to the first renderable one, itself
			// included, and reports that node's rendered bit; reaching the top without finding one
			// yields false.
			get 
			{
				bool r = false;

				DeviceInfoNode t = this;

				while (t != null && !t.IsRenderable) t = (DeviceInfoNode) t.parentNode;

				if (t != null) r = (t.flags & DIN_FLAG_RENDERED) > 0;

				return r;
			}
		}
		public bool IsLogEntry	{ get { return (flags & DIN_FLAG_LOGENTRY) > 0; } }
		public bool IsTemplate	{ get { return (flags & DIN_FLAG_TEMPLATE) > 0; } }
		public bool IsLogged	{ get { return (flags & DIN_FLAG_LOGGED) > 0; } }

		/// <summary>
		/// Returns flags changed by the previous operation
		/// </summary>
		public int			ModifyFlags(int flags, bool set) { if (set) this.flags |= flags; else this.flags &= ~flags; return Flags; }

		/// <summary>
		/// ModifyFlags above returns this whole flag word after the change, not only the bits it
		/// changed.
		/// </summary>
		public int			Flags		{ get { return flags; } }
		public LogEntryInfo LogInfo		{ get { return logInfo; } }

		public DeviceInfoNode AppendChild(DeviceInfoNode childNode)
		{
			childNode.AttachToParent(this); return childNode;
		}

		public DeviceInfoNode AppendSibling(DeviceInfoNode siblingNode)
		{
			// A root has no parent to share, so no sibling is attached and null signals the
			// refusal.
			if (IsRootNode) return null;

			siblingNode.AttachToParent(parentNode); return siblingNode;
		}

		/// <summary>
		/// Returns the first path segment after skipping one leading slash: "/a/b/c" and "a/b" give
		/// "a", "a" gives "a", and null or empty input gives the empty string.
		/// </summary>
		public static string RootNodeFromPath(string nodePath)
		{
			int offset = 0;
			int pos = 0;

			if (nodePath == null || nodePath.Length == 0) return "";

			if (nodePath[offset] == '/') ++offset;

			if ((pos = nodePath.IndexOf('/', offset)) == -1) pos = nodePath.Length;

			return nodePath.Substring(offset, pos - offset);
		}

		/// <summary>
		/// Returns everything after the first segment: "/a/b/c" gives "b/c", while "/a" or "a" has
		/// no second slash and gives the empty string.
		/// </summary>
		public static string StripRootNodeFromPath(string nodePath)
		{
			int offset = 0;

			if (nodePath == null || nodePath.Length == 0) return "";

			if (nodePath[offset] == '/') ++offset;

			int pos;

			if ((pos = nodePath.IndexOf('/', offset)) == -1) return "";

			return nodePath.Substring(pos + 1);
		}


		/// <summary>
		/// The following method returns a specified node of the specified class.
		/// If the specified node not found - returns <B>null</B>
		/// </summary>
		/// <param name="nodeName"></param>
		/// <returns></returns>
		public DeviceInfoNode GetDeviceInfoNode(string nodeName)
		{
			return GetDeviceInfoNode(nodeName, false);
		}

		/// <summary>
		/// The following method returns a specified node of the specified class without rendering.
		/// If the specified node not found - returns <B>null</B>
		/// </summary>
		/// <param name="nodeName"></param>
		/// <returns></returns>
		public DeviceInfoNode GetDeviceInfoNode(string nodeName, bool findOnly)
		{
			DeviceInfoNode dCurrNode = null;

			// A non-root node with children starts the search at its first child; a root or
			// childless node starts the search at itself.
			ArchiveNode childs = this; if (!IsRootNode && HasChildren) childs = childNodes;

			dCurrNode = (DeviceInfoNode) childs.FindNode(nodeName, NodeType.Any, false);

			// Without findOnly, finding a log entry has side effects. A template is sampled
			// through QueryRender and yields null when its interval has not elapsed. An already
			// logged template is replaced by a fresh clone added as a sibling, so each sample gets
			// its own node. The returned node is then stamped as logged.
			if (!findOnly && dCurrNode != null && dCurrNode.IsLogEntry)
			{
				if (dCurrNode.IsTemplate)
				{
					if (!dCurrNode.QueryRender()) return null;

					if (dCurrNode.IsLogged)
					{
						DeviceInfoNode dCloneNode;

						if ((dCloneNode = dCurrNode.CloneNode()) != null) 
						{
							dCurrNode.AppendSibling(dCloneNode); dCurrNode = dCloneNode;
						}
					}
				}

				dCurrNode.SetLogged();
			}

			return dCurrNode;
		}

		/// <summary>
		/// The following method returns a specified leaf of the <B>Welronix.DeviceInfo.DeviceInfoLeaf</B> class without rendering.
		/// If the specified node not found - returns <B>null</B>
		/// </summary>
		/// <param name="leafName"></param>
		/// <returns></returns>
		public DeviceInfoLeaf GetDeviceInfoLeaf(string leafName)
		{
			return (DeviceInfoLeaf) GetDeviceInfoNode(leafName, true);
		}

		/// <summary>
		/// The following method returns a first occurrence of the node that has a specified flag.
		/// If the specified node not found - returns <B>null</B>
		/// </summary>
		/// <param name="flagMask">Flag to look for</param>
		/// <returns></returns>
		public DeviceInfoNode FindDeviceInfoNode(int flagMask)
		{
			// Depth-first, pre-order search of the descendants, excluding this node. A child is
			// returned if any bit of flagMask is set on it; otherwise its own subtree is searched
			// before the next sibling. When nothing matches, the last recursive result is null, so
			// null is returned.
			DeviceInfoNode dCurrNode = null;

			for (ArchiveNode node = childNodes; node != null; node = node.NextNode)
			{
				dCurrNode = (DeviceInfoNode) node;

				if ((dCurrNode.Flags & flagMask) > 0) break;

				if ((dCurrNode = dCurrNode.FindDeviceInfoNode(flagMask)) != null) break;
			}

			return dCurrNode;
		}

		public void DropNonTemplateNodes() 
		{
			//
			// Save intermediate values
			// to increase code readability
			//
			DeviceInfoNode tfNode = this;
			DeviceInfoNode skipTfNode = null;

			// Sticky nodes keep their whole branch untouched.
			if ((Flags & DIN_FLAG_STICKY) > 0) return;

			// This is a sticky node in the middle of the branch 
			Reset();

			// Each pass searches below the template found before, so the loop descends to the
			// deepest template reachable through first matches and resets each one on the way;
			// skipTfNode ends as that deepest one. With no template below, a template node is
			// rebuilt from its path and any other node is detached.
			while ((tfNode = tfNode.FindDeviceInfoNode(DIN_FLAG_TEMPLATE)) != null && tfNode != skipTfNode)
			{
				tfNode.Reset(); skipTfNode = tfNode;
			}

			// This root node represent template
			// It was reset above
			if (skipTfNode != null) 
			{
				// The deepest template loses its children, then each child of this node is
				// processed in turn; nextNode is read first because the recursive call may detach
				// the current node.
				skipTfNode.DropChildren(); 

				for (ArchiveNode node = childNodes, nextNode = null; node != null; node = nextNode)
				{
					nextNode = node.NextNode; ((DeviceInfoNode) node).DropNonTemplateNodes();
				}
			}
			else if (IsTemplate) Rebuild();
			else Detach();
		}

		public virtual bool Render()
		{
			bool bRendered = false;
			
			// A non-renderable node hands rendering to its parent, so its result is that
			// ancestor's result.
			if (!IsRenderable)
			{
				if (parentNode != null) bRendered = ((DeviceInfoNode) parentNode).Render();
			}
			else
			{
				DeviceInfoNode temp;

				for (ArchiveNode node = childNodes; node != null; node = node.NextNode)
				{
					temp = (DeviceInfoNode) node;

					if (temp.IsRenderable)
					{
						// Templates render only when QueryRender allows it; one already rendered
						// is not rendered again but cloned into a new sibling, which is left for a
						// later pass.
						if (temp.IsTemplate)
						{
							if (!temp.QueryRender()) continue;

							if (temp.IsRendered)
							{
								DeviceInfoNode dCloneNode = null;

								if ((dCloneNode = temp.CloneNode()) == null) continue;

								temp.AppendSibling(dCloneNode); continue;
							}
						}

						// Log entries render once until Reset clears their bit, while other
						// children render every time. bRendered keeps the result of the last child
						// that reached this point, or false if none did, and SetRendered records
						// that value on this node.
						bRendered = false;

						if (temp.IsLogEntry)
						{
							if (!temp.IsRendered) bRendered = temp.Render();
						}
						else bRendered = temp.Render();

						if (bRendered) temp.SetRendered(true);
					}
				}
			}

			return SetRendered(bRendered);
		}

		public virtual bool Build(string rootNode)
		{
			return true;
		}

		public virtual bool Build()
		{
			return Build(null);
		}

		public virtual string ToXml(long refTime)
		{
			string strAttributes = null;

			if (IsLogEntry) strAttributes = BuildLogEntryXmlAttribute(refTime);

			StringBuilder sb = new StringBuilder();

			// Only log entries carry the time attribute, and only once they are rendered.
			sb.Append(OpenXmlNode(name, strAttributes, false));

			for (ArchiveNode node = childNodes; node != null; node = node.NextNode)
			{
				sb.Append(((DeviceInfoNode) node).ToXml(refTime));
			}

			return sb.Append(CloseXmlNode(name)).ToString();
		}

		public virtual void OnLoggingInit() { }
		public virtual void OnLoggingBegin() { }
		public virtual void OnLoggingEnd() { }

		public virtual int GetSize(bool asXmlNode)
		{
			// Counts the characters of the tags: "<"+name+">" is the name length plus 2 and
			// "</"+name+">" is the name length plus 3. So "cpu" gives 3*2+5 = 11, the length of
			// "<cpu></cpu>"; attributes are not counted.
			int nSize = 0;

			// size of two xml nodes: openning and closing
			// e.g. <node></node>
			if (asXmlNode) nSize += (name.Length << 1) + 5;
			
			for (ArchiveNode node = childNodes; node != null; node = node.NextNode)
			{
				nSize += ((DeviceInfoNode) node).GetSize(asXmlNode);
			}

			return nSize;
		}

		public DeviceInfoNode CloneNode()
		{
			string path;
			DeviceInfoNode r = null;
			// Clones by building a fresh DeviceInfoRoot for this node's full path and locating the
			// new counterpart by that path minus the root segment. It then copies the log-entry
			// bit and detaches the node; any failing step returns null.
			DeviceInfoRoot tfRoot = new DeviceInfoRoot();

			if ((path = GetFullPath()) == null) return null;

			if (!tfRoot.Build(path)) return null;

			path = StripRootNodeFromPath(path);

			if ((r = (DeviceInfoNode) tfRoot.FindNodeByPath(path)) == null) return null;

			if (IsLogEntry) r.ModifyFlags(DIN_FLAG_LOGENTRY, true);

			// the node is not attached to any parent
			if (!r.Detach()) return null;

			return r;
		}

		public virtual void Reset()
		{
			// Clears the logged and rendered bits so the node can be logged and rendered again.
			ModifyFlags(DIN_FLAG_LOGGED, false);
			SetRendered(false);
		}

		public bool QueryRender()
		{
			// Adds the time since the root's last schedule to both counters. When the delivery
			// counter reaches deliveryFreq it restarts and the root is asked to deliver; when the
			// sample counter reaches sampleFreq it restarts and the node may render. With
			// sampleFreq 5000 and 1000 per call, every fifth call returns true. A uint.MaxValue
			// reading skips both counters and allows rendering.
			if (IsLogEntry && logInfo != null)
			{
				DeviceInfoRoot root = RootNode; long msecs = root.GetElapsedSinceLastSchedule();

				// try to collect maximum data
				// if error - continue
				if (msecs == uint.MaxValue) return true; 
				
				logInfo.elapsedDelivery += msecs;

				if (logInfo.elapsedDelivery >= logInfo.deliveryFreq)
				{ 
					logInfo.elapsedDelivery = 0;
					root.RequestDelivery();
				}

				logInfo.elapsedSample += msecs;
				
				if (logInfo.elapsedSample >= logInfo.sampleFreq) 
				{ 
					logInfo.elapsedSample = 0; return true; 
				}
				
				return false;
			}

			// Without sampling info, the answer is simply whether the node is renderable.
			return IsRenderable;
		}

		public bool SetRendered(bool bRendered)
		{
			// Only a renderable node stores the state, and a true result also stamps the log time;
			// other nodes report their nearest renderable ancestor's state.
			if (IsRenderable)
			{
				ModifyFlags(DIN_FLAG_RENDERED, bRendered);
				
				if (bRendered) SetLogged();
			}
			else bRendered = IsRendered;

			return bRendered;
		}

		protected internal void SetLogEntryInfo(LogEntryInfo logEntryInfo)
		{
			// Earlier info is dropped together with the log-entry bit; the template bit set by an
			// earlier call stays set.
			if (logInfo != null)
			{
				logInfo = null; ModifyFlags(DIN_FLAG_LOGENTRY, false);
			}

			// New info is accepted only when bit 2 of its attributes is set; it then gets a start
			// time in ticks and makes this node a log-entry template.
			if (logEntryInfo != null && (logEntryInfo.attributes & 2) > 0)
			{
				(logInfo = logEntryInfo).started = DateTime.Now.Ticks; ModifyFlags(DIN_FLAG_LOGENTRY | DIN_FLAG_TEMPLATE, true);
			}
		}

		/// <summary>
		/// sets time when a template was rendered
		/// </summary>
		protected void SetLogged()
		{
			// Only log entries are stamped; rendered takes the current local time in ticks, which
			// BuildLogEntryXmlAttribute later uses for the time attribute.
			if ((this.flags & DIN_FLAG_LOGENTRY) > 0)
			{
				rendered = DateTime.Now.Ticks; this.ModifyFlags(DIN_FLAG_LOGGED, true);
			}
		}

		protected bool QueryIncludeNode(string requestedNodeName, string deviceInfoNodeName)
		{
			// An empty request includes every leaf; otherwise the request must start with the leaf
			// name, ignoring case. So "browserpopups" includes both "browser" and "browserpopups",
			// while "cam" does not include "camera".
			int length = requestedNodeName.Length;

			return length == 0 || 
					(length >= deviceInfoNodeName.Length && 
					 requestedNodeName.Substring(0, deviceInfoNodeName.Length).Equals(deviceInfoNodeName, StringComparison.InvariantCultureIgnoreCase));
		}

		protected internal CompoundNode BuildCompoundNode(string name)
		{
			DeviceInfoNode cn;

			// Looks the compound up without rendering and creates it only if missing, so repeated
			// builds do not duplicate it.
			if ((cn = GetDeviceInfoNode(name, true)) == null) cn = AppendChild(new CompoundNode(name));

			return (CompoundNode) cn;
		}

		protected internal DeviceInfoLeaf BuildDeviceInfoLeaf(string requestedNodeName, string deviceInfoNodeName)
		{
			DeviceInfoNode dln = null;

			if (QueryIncludeNode(requestedNodeName, deviceInfoNodeName))
			{
				// This lookup runs with findOnly false, so an existing log-entry match gets the
				// side effects of GetDeviceInfoNode.
				if ((dln = GetDeviceInfoNode(deviceInfoNodeName)) == null) 
					dln = AppendChild(new DeviceInfoLeaf(deviceInfoNodeName));
			}

			return (DeviceInfoLeaf) dln;
		}

		protected bool Rebuild()
		{
			bool r = false;
			string path;

			// Children are dropped first, then the root rebuilds this node's path; the result is
			// false when the path is unavailable or the build fails.
			this.DropChildren();

			if ((path = GetFullPath()) != null) r = RootNode.Build(path);

			return r;
		}


		protected DeviceInfoRoot RootNode
		{
			get
			{
				// Climbs to the first node that reports itself as root and casts it; returns null
				// if none is found.
				ArchiveNode node = this;

				while (node != null && !node.IsRootNode) node = node.ParentNode;

				if (node != null && node.IsRootNode) return (DeviceInfoRoot) node;

				return null;
			}
		}

		protected internal bool IsLoggingStarted { get { return RootNode.LoggingStarted; } }

		protected internal bool HasLogEntryInPath
		{
			get 
			{
				DeviceInfoNode node = this;
				DeviceInfoNode pnode;

				// Checks this node first, then each ancestor up to the top.
				do
				{
					if (node.IsLogEntry) return true; pnode = (DeviceInfoNode) node.parentNode; node = pnode;
				} while (pnode != null);

				return false;
			}
		}


		//
		// Method
		//
		protected string BuildLogEntryXmlAttribute(long refTime)
		{
			string r = null;

			// The time is refTime minus the stored render ticks: rendered 1000 and refTime 1500
			// give time="500". Unrendered nodes get no attribute.
			if (IsRendered) r = @"time=""" + Convert.ToString(refTime - rendered) + "\"";

			return r;
		}

		protected bool SetLeafValue(string leaf, Int64 value)
		{
			return SetNodeLeafValue(this, leaf, Convert.ToString(value));
		}

		protected bool SetLeafValue(string leaf, bool value)
		{
			// Booleans are stored as "true" or "false", lowercased from Convert.ToString.
			return SetNodeLeafValue(this, leaf, Convert.ToString(value).ToLower());
		}

		protected bool SetLeafValue(string leaf, string value)
		{
			return SetNodeLeafValue(this, leaf, value);
		}

		protected bool SetNodeLeafValue(DeviceInfoNode deviceInfoNode, string leaf, string value)
		{
			DeviceInfoLeaf dnLeaf;

			// The leaf lookup is find-only; a missing leaf drops the value and returns false.
			if ((dnLeaf = deviceInfoNode.GetDeviceInfoLeaf(leaf)) != null)
			{
				dnLeaf.SetValue(value); return true;
			}

			return false;
		}

		protected bool SetNodeLeafValue(string node, string leaf, string value)
		{
			DeviceInfoNode dnNode;
			bool r = false;

			if ((dnNode = GetDeviceInfoNode(node)) != null) r = SetNodeLeafValue(dnNode, leaf, value);

			return r;
		}

		protected string GetNodeLeafValue(string node, string leaf)
		{
			DeviceInfoLeaf dnLeaf;
			string ret = null;

			// Looks the leaf up by the path node/leaf without rendering; the result is null if
			// either part is missing.
			if ((dnLeaf = (DeviceInfoLeaf) FindNodeByPath(node + '/' + leaf)) != null) ret = dnLeaf.GetValue();

			return ret;
		}
		
		protected bool SetNodeLeafValueAsXml(string nodeName, string value)
		{
			DeviceInfoLeaf leaf;

			if ((leaf = GetDeviceInfoLeaf(nodeName)) == null) return false;

			// check leaf value contains valid xml
			if (!string.IsNullOrEmpty(value))
			{
				// A non-empty value must parse as one XML document whose root name equals
				// nodeName, and only the root's inner markup is stored: nodeName "config" with
				// "<config><a/></config>" stores "<a/>". A parse error or name mismatch returns
				// false and leaves the leaf unchanged. Setting XmlResolver to null stops external
				// resources from being resolved.
				try
				{
					XmlDocument xml = new XmlDocument(); 
					xml.XmlResolver = null;
					xml.LoadXml(value);

					XmlElement element = xml.DocumentElement;
					if (element.Name != nodeName) throw new Exception();

					value = element.InnerXml;
				}
				catch (Exception)
				{
					return false;
				}
			}

			// Null or empty values are stored as given, and the leaf's ConvertEntities setting is
			// turned off after every successful store.
			leaf.SetValue(value);
			leaf.ConvertEntities = false;

			return true;
		}


		//
		// Generic xml node functions
		//
		protected string OpenXmlNode(string nodeName, string attributes, bool closeNode)
		{
			StringBuilder sb = new StringBuilder(); sb.Append('<');

			sb.Append(nodeName);

			if (attributes != null) 
			{
				sb.Append(' '); sb.Append(attributes);
			}

			sb.Append('>');

			// With closeNode the result is an empty element pair, for example "<x></x>";
			// attributes follow the name after one space.
			if (closeNode) sb.Append(CloseXmlNode(nodeName));

			return sb.ToString();
		}

		protected string CloseXmlNode(string nodeName)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("</"); sb.Append(nodeName);

			sb.Append('>'); 
			
			return sb.ToString();
		}

		protected string ConvertXmlEntities(string xml)
		{
			string[] replace = new string[] { @"&amp;", @"&lt;", @"&gt;", "&quot;", "&apos;" };

			// Null or empty input gives the empty string.
			if (xml == null || xml.Length == 0) return "";

			char[] chars = xml.ToCharArray();

			StringBuilder sb = new StringBuilder(chars.Length); int index; char ch;

			// Replaces the five XML special characters with their entity names and copies the
			// rest: "a<b & 'c'" becomes "a&lt;b &amp; &apos;c&apos;".
			for (int i = 0; i < chars.Length; ++i)
			{
				switch (ch = chars[i])
				{
				case '&':  index = 0; break;
				case '<':  index = 1; break;
				case '>':  index = 2; break;
				case '"':  index = 3; break;
				case '\'': index = 4; break;
				default:   index = -1; break;
				}

				if (index >= 0) sb.Append(replace[index]);

				else sb.Append(ch);
			}

			return sb.ToString(); 
		}
	}
}
