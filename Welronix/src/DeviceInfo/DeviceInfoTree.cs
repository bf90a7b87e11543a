/*
 * Wraps a single DeviceInfoRoot, created with the tree and never replaced, and exposes building,
 * detaching, rendering and XML export of that root's node hierarchy. Each typed section, such as
 * applications, wifi or battery, is found by a fresh lookup in the root every time it is read:
 * either by name anywhere, or by a fixed path under the state node. The per-section render events
 * are not stored on the tree. Their add and remove accessors hand the handler to whichever section
 * node exists at that moment, so Build must run before subscribing. Render delegates to the root
 * and then raises the tree's own full-tree event.
 */
using Welronix.Archive;
using Welronix.DeviceInfo.Render;
using System;
using System.Resources;

namespace Welronix.DeviceInfo
{
	/// <summary>
	/// Container for device information.
	/// </summary>
	public class DeviceInfoTree
	{
		/// <summary>
		/// Bit flags kept in LogEntryInfo.attributes; they are distinct powers of two, so they can
		/// be OR-ed together, e.g. both set gives 3.
		/// </summary>
		public const int DEVINFO_ATTR_INCLUDEONSESSION = 1;
		public const int DEVINFO_ATTR_ISACTIVE = 2;

		private bool deliveryPending = false;
		private DeviceInfoRoot	rootNode = null;

		#region	Device Info Tree Events
		/// <summary>
		/// Handlers receive a FullTreeRendererImpl, which reaches every section through this tree's
		/// lookup properties.
		/// </summary>
		public delegate void RenderFullTree(FullTreeRenderer renderer);
		/// <summary>
		/// Unlike the section events below, this event is held by the tree itself, so it can be
		/// subscribed before Build.
		/// </summary>
		public event RenderFullTree	OnRenderFullTree;

		/// <summary>
		/// The handler is attached to the section node found at this moment. If that node has not
		/// been built, the lookup gives null and the handler is silently discarded; it is not
		/// attached to a node built later. Every section event below follows this pattern.
		/// </summary>
		public event DeviceInfoSystem.RenderSystem OnRenderSystem
		{
			add
			{
				DeviceInfoSystem node = SystemNode;
				if (node != null)
					node.OnRenderSystem += value;
			}

			// Removal looks the node up again, so it only detaches the handler if it finds the
			// same node instance the handler was added to; if the section was dropped or rebuilt
			// in between, the handler stays on the old node.
			remove
			{
				DeviceInfoSystem node = SystemNode;
				if (node != null)
					node.OnRenderSystem -= value;
			}
		}

		public event DeviceInfoApplications.RenderApplications OnRenderApplications
		{
			add
			{
				DeviceInfoApplications node = ApplicationsNode;
				if (node != null)
					node.OnRenderApplications += value;
			}

			remove
			{
				DeviceInfoApplications node = ApplicationsNode;
				if (node != null)
					node.OnRenderApplications -= value;
			}
		}

		public event DeviceInfoCertificates.RenderCertificates OnRenderCertificates
		{
			add
			{
				DeviceInfoCertificates node = CertificatesNode;
				if (node != null)
					node.OnRenderCertificates += value;
			}

			remove
			{
				DeviceInfoCertificates node = CertificatesNode;
				if (node != null)
					node.OnRenderCertificates -= value;
			}
		}

		public event DeviceInfoProfiles.RenderProfiles OnRenderProfiles
		{
			add
			{
				DeviceInfoProfiles node = ProfilesNode;
				if (node != null)
					node.OnRenderProfiles += value;
			}

			remove
			{
				DeviceInfoProfiles node = ProfilesNode;
				if (node != null)
					node.OnRenderProfiles -= value;
			}
		}

		public event DeviceInfoRestrictions.RenderRestrictions OnRenderRestrictions
		{
			add
			{
				DeviceInfoRestrictions node = RestrictionsNode;
				if (node != null)
					node.OnRenderRestrictions += value;
			}

			remove
			{
				DeviceInfoRestrictions node = RestrictionsNode;
				if (node != null)
					node.OnRenderRestrictions -= value;
			}
		}

		public event DeviceInfoStorage.RenderStorage OnRenderStorage
		{
			add
			{
				DeviceInfoStorage node = StorageNode;
				if (node != null)
					node.OnRenderStorage += value;
			}

			remove
			{
				DeviceInfoStorage node = StorageNode;
				if (node != null)
					node.OnRenderStorage -= value;
			}
		}

		public event DeviceInfoWelronix.RenderWelronix OnRenderWelronix
		{
			add
			{
				DeviceInfoWelronix node = WelronixNode;
				if (node != null)
					node.OnRenderWelronix += value;
			}

			remove
			{
				DeviceInfoWelronix node = WelronixNode;
				if (node != null)
					node.OnRenderWelronix -= value;
			}
		}

		public event DeviceInfoSecurity.RenderSecurity OnRenderSecurity
		{
			add
			{
				DeviceInfoSecurity node = SecurityNode;
				if (node != null)
					node.OnRenderSecurity += value;
			}

			remove
			{
				DeviceInfoSecurity node = SecurityNode;
				if (node != null)
					node.OnRenderSecurity -= value;
			}
		}

		private DeviceInfoState	StateNode
		{
			get { return rootNode.FindNode(DeviceInfoState.NodeName, NodeType.Any, false) as DeviceInfoState; }
		}

		public event DeviceInfoBattery.RenderBattery OnRenderBattery
		{
			add
			{
				DeviceInfoBattery node = BatteryNode;
				if (node != null)
					node.OnRenderBattery += value;
			}

			remove
			{
				DeviceInfoBattery node = BatteryNode;
				if (node != null)
					node.OnRenderBattery -= value;
			}
		}

		public event DeviceInfoCellular.RenderCellular	OnRenderCellular
		{
			add
			{
				DeviceInfoCellular node = CellularNode;
				if (node != null)
					node.OnRenderCellular += value;
			}

			remove
			{
				DeviceInfoCellular node = CellularNode;
				if (node != null)
					node.OnRenderCellular -= value;
			}
		}

		public event DeviceInfoWifi.RenderWifi	OnRenderWifi
		{
			add
			{
				DeviceInfoWifi node = WifiNode;
				if (node != null)
					node.OnRenderWifi += value;
			}

			remove
			{
				DeviceInfoWifi node = WifiNode;
				if (node != null)
					node.OnRenderWifi -= value;
			}
		}

		public event DeviceInfoMemory.RenderMemory OnRenderMemory
		{
			add
			{
				DeviceInfoMemory node = MemoryNode;
				if (node != null)
					node.OnRenderMemory += value;
			}

			remove
			{
				DeviceInfoMemory node = MemoryNode;
				if (node != null)
					node.OnRenderMemory -= value;
			}
		}

		public event DeviceInfoLocation.RenderLocation OnRenderLocation
		{
			add
			{
				DeviceInfoLocation node = LocationNode;
				if (node != null)
					node.OnRenderLocation += value;
			}

			remove
			{
				DeviceInfoLocation node = LocationNode;
				if (node != null)
					node.OnRenderLocation -= value;
			}
		}

		public event DeviceInfoTime.RenderTime OnRenderTime
		{
			add
			{
				DeviceInfoTime node = TimeNode;
				if (node != null)
					node.OnRenderTime += value;
			}

			remove
			{
				DeviceInfoTime node = TimeNode;
				if (node != null)
					node.OnRenderTime -= value;
			}
		}

		public event DeviceInfoCalls.RenderCalls OnRenderCalls
		{
			add
			{
				DeviceInfoCalls node = CallsNode;
				if (node != null)
					node.OnRenderCalls += value;
			}

			remove
			{
				DeviceInfoCalls node = CallsNode;
				if (node != null)
					node.OnRenderCalls -= value;
			}
		}

		/// <summary>
		/// Adapter handed to OnRenderFullTree. It holds the tree, not a snapshot: each property
		/// repeats the tree's lookup when read, so it reflects the tree at that moment and yields
		/// null for any section not present.
		/// </summary>
		private class FullTreeRendererImpl : FullTreeRenderer
		{
			DeviceInfoTree	tree;

			public FullTreeRendererImpl(DeviceInfoTree tree)
			{
				this.tree = tree;
			}

			public ApplicationsRenderer	Applications	{ get { return tree.ApplicationsNode; } }
			public BatteryRenderer		Battery			{ get { return tree.BatteryNode; } }
			public CallRenderer			Calls			{ get { return tree.CallsNode; } }
			public CellularRenderer		Cellular		{ get { return tree.CellularNode; } }
			public WifiRenderer			Wifi			{ get { return tree.WifiNode; } }
			public CertificatesRenderer	Certificates	{ get { return tree.CertificatesNode; } }
			public ProfilesRenderer		Profiles		{ get { return tree.ProfilesNode; } }
			public RestrictionsRenderer	Restrictions	{ get { return tree.RestrictionsNode; } }
			public LocationRenderer		Location		{ get { return tree.LocationNode; } }
			public MemoryRenderer		Memory			{ get { return tree.MemoryNode; } }
			public WelronixRenderer		Welronix			{ get { return tree.WelronixNode; } }
			public SecurityRenderer		Security		{ get { return tree.SecurityNode; } }
			public StorageRenderer		Storage			{ get { return tree.StorageNode; } }
			public SystemRenderer		System			{ get { return tree.SystemNode; } }
			public TimeRenderer			Time			{ get { return tree.TimeNode; } }
		}
		#endregion

		#region	Device Info Sub-Node Access
		/// <summary>
		/// Applications, certificates, profiles, welronix, storage and system are found by name
		/// anywhere under the root. The sections reached by FindNodeByPath must sit at exactly that
		/// path.
		/// </summary>
		protected DeviceInfoApplications	ApplicationsNode
		{
			get { return rootNode.FindNode(DeviceInfoApplications.NodeName, NodeType.Any, false) as DeviceInfoApplications; }
		}

		protected DeviceInfoBattery			BatteryNode
		{
			// Battery must be a direct child of the state node; a battery node anywhere else is
			// not found by this path.
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + '/' + DeviceInfoBattery.NodeName) as DeviceInfoBattery; }
		}

		protected DeviceInfoCalls			CallsNode
		{
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + '/' + DeviceInfoCalls.NodeName) as DeviceInfoCalls; }
		}

		protected DeviceInfoCellular		CellularNode
		{
			// Cellular and wifi sit one level deeper, under a literal network child of the state
			// node.
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + "/network/" + DeviceInfoCellular.NodeName) as DeviceInfoCellular; }
		}

		protected DeviceInfoWifi			WifiNode
		{
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + "/network/" + DeviceInfoWifi.NodeName) as DeviceInfoWifi; }
		}

		protected DeviceInfoCertificates	CertificatesNode
		{
			get { return rootNode.FindNode(DeviceInfoCertificates.NodeName, NodeType.Any, false) as DeviceInfoCertificates; }
		}

		protected DeviceInfoProfiles		ProfilesNode
		{
			get { return rootNode.FindNode(DeviceInfoProfiles.NodeName, NodeType.Any, false) as DeviceInfoProfiles; }
		}

		public DeviceInfoRestrictions		RestrictionsNode
		{
			// The path has a single segment, so it resolves only at the top level of the root,
			// unlike the name-anywhere lookups.
			get { return rootNode.FindNodeByPath(DeviceInfoRestrictions.NodeName) as DeviceInfoRestrictions; }
		}

		protected DeviceInfoLocation		LocationNode
		{
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + '/' + DeviceInfoLocation.NodeName) as DeviceInfoLocation; }
		}

		protected DeviceInfoMemory			MemoryNode
		{
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + '/' + DeviceInfoMemory.NodeName) as DeviceInfoMemory; }
		}

		public DeviceInfoWelronix			WelronixNode
		{
			get { return rootNode.FindNode(DeviceInfoWelronix.NodeName, NodeType.Any, false) as DeviceInfoWelronix; }
		}

		public DeviceInfoSecurity			SecurityNode
		{
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + '/' + DeviceInfoSecurity.NodeName) as DeviceInfoSecurity; }
		}

		public DeviceInfoStorage			StorageNode
		{
			get { return rootNode.FindNode(DeviceInfoStorage.NodeName, NodeType.Any, false) as DeviceInfoStorage; }
		}

		public DeviceInfoSystem				SystemNode
		{
			get { return rootNode.FindNode(DeviceInfoSystem.NodeName, NodeType.Any, false) as DeviceInfoSystem; }
		}

		public DeviceInfoTime				TimeNode
		{
			get { return rootNode.FindNodeByPath(DeviceInfoState.NodeName + '/' + DeviceInfoTime.NodeName) as DeviceInfoTime; }
		}
		#endregion

		/// <summary>
		/// Constructs a <c>DeviceInfoTree</c> object.
		/// </summary>
		public DeviceInfoTree()
		{
			// The root exists from construction, so every member that dereferences rootNode can be
			// called before Build.
			rootNode = new DeviceInfoRoot();
		}

		/// <summary>
		/// Constructs a tree using the name <c>nodePath</c> as the root node.
		/// </summary>
		/// <param name="nodePath">the root node name to use.</param>
		/// <returns><c>true</c> if the tree was built ok, <c>false</c> if not.</returns>
		public bool Build(string nodePath)
		{
			return rootNode.Build(nodePath);
		}

		public bool Build(string nodePath, bool enableLogging)
		{
			// A LogEntryInfo is always created, so even with logging off the built node gets one
			// with attributes 0; with logging on, attributes becomes 2 (DEVINFO_ATTR_ISACTIVE).
			LogEntryInfo logEntryInfo = new LogEntryInfo();

			if (enableLogging)
				logEntryInfo.attributes |= DEVINFO_ATTR_ISACTIVE;

			return Build(nodePath, logEntryInfo);
		}

		public bool Build(string nodePath, LogEntryInfo logEntryInfo)
		{
			// If building fails, nothing is looked up or attached.
			if (!Build(nodePath))
				return false;

			DeviceInfoNode	node;

			// Build can succeed and this still return false, when the path does not resolve to a
			// DeviceInfoNode; the built nodes are then left in place without log settings.
			if (null == (node = rootNode.FindNodeByPath(nodePath) as DeviceInfoNode))
				return false;

			// A null logEntryInfo is accepted: the node is built and true is returned, with no log
			// settings attached.
			if (logEntryInfo != null)
				node.SetLogEntryInfo(logEntryInfo);

			return true;
		}

		public DeviceInfoNode Drop(string nodePath)
		{
			// Returns null when nothing is found at the path.
			ArchiveNode arcNode = rootNode.FindNodeByPath(nodePath);

			// A found node with no parent is returned without being detached. Detaching happens
			// before the cast, so a found node that is not a DeviceInfoNode is still detached but
			// reported as null.
			if (arcNode != null)
			{
				ArchiveNode parentNode = arcNode.ParentNode;
				if (parentNode != null)
					arcNode.Detach();
			}

			return arcNode as DeviceInfoNode;
		}


		/// <summary>
		/// Renders the tree (i.e. causes all render delegates) on the entire tree.
		/// Renders the tree, does not cause any render delegate of the root node to fire
		/// but will cause all render delegates to fire on every descendent node.
		/// </summary>
		public bool Render()
		{
			// The full-tree event fires only when the root reports a successful render; a failed
			// render returns false without notifying subscribers.
			bool rendered = rootNode.Render();

			if (rendered && OnRenderFullTree != null)
				OnRenderFullTree(new FullTreeRendererImpl(this));

			return rendered;
		}

		/// <summary>
		/// Returns the device information tree in XML format.
		/// </summary>
		public string ToXml()
		{
			return ToXml(null);
		}

		/// <summary>
		/// Returns the device information tree in XML format.
		/// </summary>
		/// <param name="dataToPrepend">XML formatted data to prepend to the XML of this tree.</param>
		public string ToXml(string dataToPrepend)
		{
			string	xml = "";

			if (rootNode != null)
			{
				// One timestamp is taken per call and passed to the root's serializer.
				long	ticks = DateTime.Now.Ticks;

				if (dataToPrepend == null)
					xml = rootNode.ToXml(ticks);
				else
				{
					// Prepended data is copied in as-is, with no separator; an empty string gives
					// the same output as null.
					System.Text.StringBuilder sb = new System.Text.StringBuilder(dataToPrepend);

					xml = sb.Append(rootNode.ToXml(ticks)).ToString();
				}
			}

			return xml;
		}

		/// <summary>
		/// True if Render() has run, otherwise false.
		/// </summary>
		public bool IsRendered		{ get { return rootNode.IsRendered; } }

		public bool IsDeliveryPending	{ get { return deliveryPending; } }

		public bool HasChildren		{ get { return rootNode.HasChildren; } }

		/// <summary>
		/// Delegates entirely to the root; the tree's own OnRenderFullTree subscribers are not
		/// touched.
		/// </summary>
		public void Clear()
		{
			rootNode.Clear();
		}
	}
}
