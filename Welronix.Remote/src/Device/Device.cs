/*
 * Models one managed device as a directory node, holding identity strings, hardware and OS
 * sub-objects, network state, status and update bit flags, and lists of memory cards, adapters,
 * plugins, MDM profiles and deployment records. Status changes and the LastConnected setter feed
 * UpdateConnectivity, which rates how recently the device was seen. UpdateSync rates sync
 * freshness from metadata keys. XmlWrite and XmlReadValues save and load the whole state, and the
 * XML-reading constructor runs the base read before this class's values. Most list access locks
 * the list object itself, and Clone copies the fields, clones the sub-objects through their own
 * Clone and copies the lists.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote.Device
{
	[WelronixAttribute(WelronixAttributeFlag.Search)]
	public class Device : DirectoryNode, IDevice
	{
		/// <summary>
		/// Element name this type is written under, returned by XmlNodeName. It is a public static
		/// that is not readonly, so assigning it changes the name for every instance.
		/// </summary>
		public static string XMLNODENAME = "device";

		#region Members
		/// <summary>
		/// Second identifier, made from its own GUID in New and kept apart from the node id. It is
		/// written as the key element only when it is non-null.
		/// </summary>
		private string key;
		private string user;
		/// <summary>
		/// Bit flags. A change through AddStatus, RemoveStatus, SetStatus or the Status setter
		/// recomputes connectivity, but direct assignments in XmlReadValues and Clone do not.
		/// </summary>
		private DeviceStatus status;
		private DeviceSync sync;
		/// <summary>
		/// Bit flags managed by HasUpdate, AddUpdate and RemoveUpdate. Unlike status, changing them
		/// triggers no recomputation.
		/// </summary>
		private DeviceUpdate update;
		private DeviceMode mode;
		private DeviceOwnership ownership;
		private DeviceSupport supports;
		private DeviceRestrictions restrictions;

		private DeviceOS os;
		private DeviceProcessor processor;
		private DeviceMemory memory;
		private DeviceModel model;
		private DeviceBattery battery;

		private CellInfo cellInfo;
		private GPSInfo gps;
		private DeviceSecurity security;

		private CellularNetworkType cellNetType;
		private CellularRadioType cellRadioType;
		
		private CellularNetworkStatus cellNetStatus;
		private CellularLineStatus cellLineStatus;

		private WifiNetworkStatus wifiNetStatus;

		private int cellSignalStrength;

		private string imei = "";
		private string oemid = "";
		private string imsi = "";
		private string serial = "";
		private string phoneNumber = "";
		/// <summary>
		/// Cached MAC of the adapter named wifi. It is refreshed by the Adapters setter, AddAdapter
		/// and the wifimacaddress XML element, and WifiMacAddress falls back to a lookup when it is
		/// empty.
		/// </summary>
		private string wifimacaddress = "";
		/// <summary>
		/// Has no setter. It is filled only from the policy XML element, or by AddDeployment from
		/// the newest deployment record that carries policy info.
		/// </summary>
		private string policy = "";
		private string profile = "";

		/// <summary>
		/// UpdateConnectivity reads this value as a Windows FILETIME. A zero value skips the Ok and
		/// Poor bands and rates a Normal, disconnected, non-offline device Bad.
		/// </summary>
		private SafeLong lastConnected = new SafeLong(0);
		private SafeLong lastDeviceUpdate = new SafeLong(0);
		private SafeLong lastSystemUpdate = new SafeLong(0);
		private SafeLong lastWelronixUpdate = new SafeLong(0);
		private SafeLong lastLocationUpdate = new SafeLong(0);
		private SafeLong firstRegistrationDate = new SafeLong(0);

		/// <summary>
		/// Starts at None and is recomputed only by UpdateConnectivity. The public setter and the
		/// XML read store a value without checking it against status.
		/// </summary>
		private DeviceConnectivity connectivity = DeviceConnectivity.None;
		
		/// <summary>
		/// 168 hours, one week. A disconnected Normal device last seen within this many whole hours
		/// is rated Ok.
		/// </summary>
		private static int connectivityOkHours = ((7*24)*1);
		/// <summary>
		/// 672 hours, four weeks. Past the Ok limit but within this bound the rating is Poor;
		/// beyond it the rating is Bad.
		/// </summary>
		private static int connectivityPoorHours = ((7*24)*4);

		private string userAgent = "";
		private string engineHostVersion = "";
		private string engineVersion = "";
		private string controlVersion = "";

		private string engineRoot = "";

		private string easid = "";

		private string cellOperator = "";

		/// <summary>
		/// Clone replaces each of these lists with a copy only when the source list is non-empty.
		/// The list-valued properties hand out arrays, not the lists themselves.
		/// </summary>
		private List<DeviceMemoryCard> memCards = new List<DeviceMemoryCard>();
		private List<DevicePlugin> plugins = new List<DevicePlugin>();
		private List<DeviceAdapter> adapters = new List<DeviceAdapter>();
        private List<DeviceMDMProfile> mdmProfiles = new List<DeviceMDMProfile>();

		/// <summary>
		/// AppList and CertList return these lists by reference, so callers change the device's own
		/// lists. Clone gives the copy its own clones of them.
		/// </summary>
		private DeviceApplicationList apps = new DeviceApplicationList();
		private DeviceCertificateList certs = new DeviceCertificateList();

		/// <summary>
		/// SetDeployments replaces this list object rather than clearing it, and SetPlugins does
		/// the same for the plugin list.
		/// </summary>
		private List<Remote.Deploy.TargetDeploymentInfo> deploymentInfo = new List<Remote.Deploy.TargetDeploymentInfo>();
		#endregion // Members


		#region ctor
		/// <summary>
		/// Used by the other constructors and by Clone. On its own it sets no metadata and no node
		/// id.
		/// </summary>
		private Device()
			: base()
		{
		}

		public Device(string id)
			: this()
		{
			// The metadata is keyed by the same id as the node and tagged with the device element
			// name.
			meta = new Metadata(id, XmlNodeName);
			this.NodeId = id;
		}

		/// <summary>
		/// Reads through the XmlRead override, so the base reads first and this class's values
		/// follow. A false result aborts construction with an exception. Errors thrown inside
		/// XmlReadValues, such as an unknown enum name or a non-numeric timestamp, propagate as
		/// their own exceptions.
		/// </summary>
		public Device(XmlNode node)
			: this()
		{
			if (!XmlRead(node))
			{
				throw new Exception("Failed to read XmlNode!");
			}
			// A node read without metadata still gets some, keyed by the NodeId that the read
			// produced.
			if (meta == null)
			{
				meta = new Metadata(this.NodeId, XmlNodeName);
			}
		}

		/// <summary>
		/// Factory called on an existing instance. It builds a fresh device with new ids and
		/// Created status, then sets the inherited name and domain fields.
		/// </summary>
		public override object New(string domain, string name)
		{
			Device d = Device.New();
			d.name = name;
			d.domain = domain;
			return d;
		}

		public static Device New()
		{
			// The node id and the key come from two separate GUIDs, so neither can be derived from
			// the other.
			Device d = new Device(StringUtil.GuidToString(Guid.NewGuid()));
			d.key = StringUtil.GuidToString(Guid.NewGuid());
			// Assigned through the Status setter, which replaces all flags and recomputes
			// connectivity at once.
			d.Status = DeviceStatus.Created;
			// The creation time is the local current time stored as a FILETIME long.
			d.Created = System.DateTime.Now.ToFileTime();
			return d;
		}
		#endregion // ctor

		#region Properties
		public override EntityType EntityType
		{
			get { return EntityType.Device; }
		}

		public override object Clone()
		{
			// The base copies its node data into a blank instance made with the private
			// constructor. The fields below are then copied one by one.
			Device d = (Device)base.CloneBase((DirectoryNode)new Device());
			d.user = user;
			d.key = key;
			d.status = status;
			d.sync = sync;
			d.update = update;

			d.imei = imei;
			d.oemid = oemid;
			d.serial = serial;
			d.easid = easid;
			d.phoneNumber = phoneNumber;

			d.ownership = ownership;

			d.lastConnected.Value =  lastConnected.Value;
			d.lastDeviceUpdate.Value =  lastDeviceUpdate.Value;
			d.lastWelronixUpdate.Value =  lastWelronixUpdate.Value;
			d.lastSystemUpdate.Value =  lastSystemUpdate.Value;
			d.lastLocationUpdate.Value =  lastLocationUpdate.Value;
			d.firstRegistrationDate.Value =  firstRegistrationDate.Value;

			d.userAgent = userAgent;

			// Sub-objects are cloned through their own Clone so the copy does not share them; a
			// null stays null.
			d.os = os != null ? (DeviceOS)os.Clone() : null;
			d.model = model != null ? (DeviceModel)model.Clone() : null;
			d.processor = processor != null ? (DeviceProcessor)processor.Clone() : null;
			d.security = security != null ? (DeviceSecurity)security.Clone() : null;
			d.memory = memory != null ? (DeviceMemory)memory.Clone() : null;
			d.battery = battery != null ? (DeviceBattery)battery.Clone() : null;

			d.cellInfo = cellInfo != null ? (CellInfo)cellInfo.Clone() : null;
			d.gps = gps != null ? (GPSInfo)gps.Clone() : null;

			d.cellSignalStrength = cellSignalStrength;
			d.cellNetStatus = cellNetStatus;
			d.cellLineStatus = cellLineStatus;
			d.cellNetType = cellNetType;
			d.cellRadioType = cellRadioType;
			d.wifiNetStatus = wifiNetStatus;

			d.cellOperator = cellOperator;

			d.engineRoot = engineRoot;
			d.engineHostVersion = engineHostVersion;
			d.engineVersion = engineVersion;
			d.controlVersion = controlVersion;
			d.policy = policy;
			d.imsi = imsi;
			d.profile = profile;

			d.connectivity = connectivity;

			d.mode = mode;
			d.supports = supports;
			d.restrictions = restrictions;

			d.wifimacaddress = wifimacaddress;

			// The application and certificate lists are cloned. The entry lists further down are
			// instead copied into new lists that hold the same entries as the source.
			d.apps = apps.Clone() as DeviceApplicationList;

			d.certs = certs.Clone() as DeviceCertificateList;

            // Each source list is locked while it is read. An empty source leaves the clone with
            // its own empty list from the field initializer.
            lock (deploymentInfo)
            {
                if (deploymentInfo.Count > 0)
                {
                    d.deploymentInfo = new List<Remote.Deploy.TargetDeploymentInfo>(this.deploymentInfo);
                }
            }

            lock (plugins)
            {
                if (plugins.Count > 0)
                {
                    d.plugins = new List<DevicePlugin>(plugins);
                }
            }

            lock (memCards)
            {
                if (memCards.Count > 0)
                {
                    d.memCards = new List<DeviceMemoryCard>(memCards);
                }
            }

            lock (adapters)
            {
                if (adapters.Count > 0)
                {
                    d.adapters = new List<DeviceAdapter>(adapters);
                }
            }

            lock (mdmProfiles)
            {
                if (mdmProfiles.Count > 0)
                {
                    // Goes through the clone's MDMProfiles setter, which clears the clone's list
                    // and adds the array's entries under the clone's own lock.
                    d.MDMProfiles = mdmProfiles.ToArray();
                }
            }
			return d;
		}

		#region Ownership
		[WelronixAttribute(WelronixAttributeFlag.Search | WelronixAttributeFlag.Change)]
		public DeviceOwnership Ownership
		{
			get { return ownership; }
			set { ownership = value; }
		}
		#endregion // Ownership

		#region Restrictions
		public DeviceRestrictions Restrictions
		{
			get { return this.restrictions; }
			set { this.restrictions = value; }
		}
		#endregion // Restrictions

		#region CellRadioType
		public CellularRadioType CellRadioType
		{
			get { return cellRadioType; }
			set { cellRadioType = value; }
		}
		#endregion // CellRadioType

		#region CellularNetworkType
		public CellularNetworkType CellNetType
		{
			get { return cellNetType; }
			set { cellNetType = value; }
		}
		#endregion // CellularNetworkType

		#region CellularNetworkStatus
		public CellularNetworkStatus CellNetStatus
		{
			get { return cellNetStatus; }
			set { cellNetStatus = value; }
		}
		#endregion // CellularNetworkStatus

		#region CellularLineStatus
		public CellularLineStatus CellLineStatus
		{
			get { return cellLineStatus; }
			set { cellLineStatus = value; }
		}
		#endregion // CellularLineStatus

		#region WifiNetworkStatus
		public WifiNetworkStatus WifiNetStatus
		{
			get { return wifiNetStatus; }
			set { wifiNetStatus = value; }
		}
		#endregion // WifiNetworkStatus

		#region CellOperator
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string CellOperator
		{
			get { return cellOperator; }
			set { cellOperator = value; }
		}
		#endregion // CellOperator

		#region CellSignalStrength
		public int CellSignalStrength
		{
			get { return this.cellSignalStrength; }
			set { this.cellSignalStrength = value; }
		}
		#endregion // CellSignalStrength

		#region Profile
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Change)]
		public string Profile
		{
			get { return this.profile; }
			set { this.profile = value; }
		}
		#endregion // Profile

		#region Policy
		public string Policy
		{
			get { return this.policy; }
		}
		#endregion // Policy

		#region UserAgent
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
        public string UserAgent
		{
			get { return this.userAgent; }
			set { this.userAgent = value; }
		}
		#endregion // UserAgent

		#region DeviceSync
		[WelronixAttribute(WelronixAttributeFlag.Search)]
		public DeviceSync Sync
		{
			get { return this.sync; }
			set { this.sync = value; }
		}

		/// <summary>
		/// True when status and s share at least one bit, not only when all of s is set. For
		/// example, status Normal tested with s = Normal|Connected gives true. An s of zero always
		/// gives false.
		/// </summary>
		public bool HasStatus(DeviceStatus s)
		{
			if (((status & s)) > (DeviceStatus)0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sets the bits of s only when at least one of them is missing, and only then recomputes
		/// connectivity. Adding flags that are already present does nothing.
		/// </summary>
		public void AddStatus(DeviceStatus s)
		{
			if ((status & s) != s)
			{
				status |= s;
				UpdateConnectivity();
			}
		}

		/// <summary>
		/// Replaces every flag at once and always recomputes connectivity, even when the value is
		/// unchanged.
		/// </summary>
		public void SetStatus(DeviceStatus s)
		{
			this.status = s;
			UpdateConnectivity();
		}

		/// <summary>
		/// true adds the bits of s and false removes them. Each path recomputes connectivity only
		/// when it changed something.
		/// </summary>
		public void SetStatusFlag(DeviceStatus s, bool value)
		{
			if (value == true)
			{
				AddStatus(s);
			}
			else
			{
				RemoveStatus(s);
			}
		}

		public void RemoveStatus(DeviceStatus s)
		{
			// Runs when any bit of s is set, so an s that is only partly set is still cleared.
			if (HasStatus(s))
			{
				// Clears every bit of s; bits of s that were clear stay clear.
				status &= ~s;
				UpdateConnectivity();
			}
		}

		/// <summary>
		/// Pure counterparts of the instance methods. They return a new value and leave every
		/// device's connectivity untouched. For example, AddStatus(Normal, Connected) returns
		/// Normal|Connected.
		/// </summary>
		public static DeviceStatus AddStatus(DeviceStatus original, DeviceStatus add)
		{
			DeviceStatus newStatus = original;
			if ((original & add) != add)
			{
				newStatus |= add;
			}
			return newStatus;
		}

		/// <summary>
		/// Uses the any-bit test. RemoveStatus(Normal|Connected, Connected|Sync) clears Connected,
		/// leaves the unset Sync bit clear, and returns Normal.
		/// </summary>
		public static DeviceStatus RemoveStatus(DeviceStatus original, DeviceStatus remove)
		{
			DeviceStatus newStatus = original;
			if (HasStatus(original, remove))
			{
				newStatus &= ~remove;
			}
			return newStatus;
		}

		public static bool HasStatus(DeviceStatus status, DeviceStatus test)
		{
			if (((status & test)) > (DeviceStatus)0)
			{
				return true;
			}
			return false;
		}

		#endregion // DeviceStatus

		#region DeviceUpdate
		public DeviceUpdate Update
		{
			get { return this.update; }
			set { this.update = value; }
		}

		/// <summary>
		/// Same any-bit rule as HasStatus: true when update and u share a bit, and a u of zero
		/// gives false.
		/// </summary>
		public bool HasUpdate(DeviceUpdate u)
		{
			if ((update & u) > (DeviceUpdate)0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unlike the status methods, update changes never touch connectivity.
		/// </summary>
		public void AddUpdate(DeviceUpdate u)
		{
			if ((update & u) != u)
			{
				update |= u;
			}
		}

		public void RemoveUpdate(DeviceUpdate u)
		{
			if (HasUpdate(u))
			{
				update &= ~u;
			}
		}
		#endregion // DeviceUpdate

		#region DeviceMode
		public DeviceMode Mode
		{
			get { return this.mode; }
			set { this.mode = value; }
		}
		#endregion // DeviceMode

		#region Imei
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Search | WelronixAttributeFlag.Change | WelronixAttributeFlag.CSVImportKey)]
		public string Imei
		{
			get { return this.imei; }
			set { this.imei = value; }
		}
		#endregion // Imei

		#region Serial
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Search)]
		public string Serial
		{
			get { return this.serial; }
			set { this.serial = value; }
		}
		#endregion // Serial

		#region EnterpriseID
		[WelronixAttribute(WelronixAttributeFlag.CSVImport)]
		public string EnterpriseId
		{
			get { return this.easid ; }
			set { this.easid = value; }
		}
		#endregion // EnterpriseID

		#region Oemid
		[WelronixAttribute(WelronixAttributeFlag.CSVImport)]
		public string Oemid
		{
			get { return this.oemid; }
			set { this.oemid = value; }
		}
		#endregion // Oemid

		#region Imsi
		[WelronixAttribute(WelronixAttributeFlag.CSVImport)]
		public string Imsi
		{
			get { return this.imsi; }
			set { this.imsi = value; }
		}
		#endregion // Imsi

		#region LastOperator
		/// <summary>
		/// Read-only alias that returns the current cell operator.
		/// </summary>
		[Obsolete]
		public string LastOperator
		{
			get { return this.cellOperator; }
		}
		#endregion // LastOperator

		#region LastNetwork
		/// <summary>
		/// Always returns Unknown; no field backs it.
		/// </summary>
		[Obsolete]
		public Remote.Session.NetworkType LastNetwork
		{
			get { return Remote.Session.NetworkType.Unknown; }
		}
		#endregion // LastNetwork

		#region FirstRegistration
		public long FirstRegistrationDate
		{
			get { return this.firstRegistrationDate.Value; }
			set { this.firstRegistrationDate.Value = value; }
		}
		#endregion // FirstRegistration

		#region User
		public string User
		{
			get { return user; }
			set { user = value; }
		}
		#endregion

		#region Phone Number
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Search | WelronixAttributeFlag.Change)]
		public string PhoneNumber
		{
			set { this.phoneNumber = value; }
			get { return this.phoneNumber; }
		}
		#endregion


		#region Status
		[WelronixAttribute(WelronixAttributeFlag.Search)]
		public DeviceStatus Status
		{
			get { return status; }
			// Routes through SetStatus, so every assignment recomputes connectivity.
			set { SetStatus(value); }
		}
		#endregion

		#region Key
		[WelronixAttribute(WelronixAttributeFlag.CSVImport)]
		public string Key
		{
			get { return key; }
			set { key = value; }
		}
		#endregion

		#region LastConnected
		public long LastConnected
		{
			get { return this.lastConnected.Value; }
			// Setting the last-connected time re-rates connectivity at once against the current
			// clock.
			set {
				this.lastConnected.Value = value;
				UpdateConnectivity();
			}
		}
		#endregion // LastConnected

		#region LastDeviceUpdate
		public long LastDeviceUpdate
		{
			get { return this.lastDeviceUpdate.Value; }
			set { this.lastDeviceUpdate.Value = value; }
		}
		#endregion // LastDeviceUpdate

		#region LastSystemUpdate
		public long LastSystemUpdate
		{
			get { return this.lastSystemUpdate.Value; }
			set { this.lastSystemUpdate.Value = value; }
		}
		#endregion // LastSystemUpdate

		#region LastWelronixUpdate
		public long LastWelronixUpdate
		{
			get { return this.lastWelronixUpdate.Value; }
			set { this.lastWelronixUpdate.Value = value; }
		}
		#endregion // LastWelronixUpdate

		#region LastLocationUpdate
		public long LastLocationUpdate
		{
			get { return this.lastLocationUpdate.Value; }
			set { this.lastLocationUpdate.Value = value; }
		}
		#endregion // LastLocationUpdate

		#region CellInfo
		public CellInfo CellInfo
		{
			get { return cellInfo; }
			set { cellInfo = value; }
		}
		#endregion

		#region GPSInfo
		public GPSInfo GPSInfo
		{
			get { return gps; }
			set { gps = value; }
		}
		#endregion

		#region DeviceOS
		public DeviceOS DeviceOS
		{
			get { return os; }
			set { os = value; }
		}
		#endregion

		#region OsVersion
		[WelronixAttribute(WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
		public string OsVersion
		{
			// These OS-based read-only values return an empty string when no OS object is present,
			// and otherwise pass the OS field through NotNull.
			get { return os == null ? "" : os.Version.NotNull(); }
		}
		#endregion // OsVersion

		#region Os
		[WelronixAttribute(WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
		public string Os
		{
			get { return os == null ? "" : os.Name.NotNull(); }
		}
		#endregion // Os

		#region Platform
		[WelronixAttribute(WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
		public string Platform
		{
			get { return os == null ? "" : os.Platform.NotNull(); }
		}
		#endregion // Platform

		#region Language
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string Language
		{
			get { return os == null ? "" : os.Language.NotNull(); }
		}
		#endregion // Language

		#region Model
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
		public string Model
		{
			get { return model == null ? "" : model.Name.NotNull(); }
			// Creates a blank DeviceModel on the first set so the name has an object to live on;
			// the other model fields keep their defaults.
			set
			{
				if (model == null)
				{
					model = new DeviceModel();
				}
				model.Name = value;
			}
		}
		#endregion // Model

		#region ScreenWidth
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public int ScreenWidth
		{
			// The screen values read zero when there is no model.
			get { return model == null ? 0 : model.ScreenWidth; }
		}
		#endregion // ScreenWidth

		#region ScreenHeight
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public int ScreenHeight
		{
			get { return model == null ? 0 : model.ScreenHeight; }
		}
		#endregion // ScreenHeight

		#region ScreenBpp
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public int ScreenBpp
		{
			get { return model == null ? 0 : model.ScreenBpp; }
		}
		#endregion

		#region DeviceModel
		public DeviceModel DeviceModel
		{
			get { return model; }
			set { model = value; }
		}
		#endregion

		#region Manufacturer
		[WelronixAttribute(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
		public string Manufacturer
		{
			// Unlike Model, the manufacturer and processor strings are returned as the sub-object
			// holds them, without NotNull.
			get { return model == null ? "" : model.Manufacturer; }
		}
		#endregion // Manufacturer

		#region Processor
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string Processor
		{
			get { return processor == null ? "" : processor.Name; }
		}
		#endregion // Processor

		#region ProcessorType
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string ProcessorType
		{
			get { return processor == null ? "" : processor.Type; }
		}
		#endregion // ProcessorType

		#region ProcessorFamily
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string ProcessorFamily
		{
			get { return processor == null ? "" : processor.Family; }
		}
		#endregion // ProcessorFamily

		#region DeviceProcessor
		public DeviceProcessor DeviceProcessor
		{
			get { return processor; }
			set { processor = value; }
		}
		#endregion

		#region Memory
		/// <summary>
		/// Always returns zero, whatever the memory field holds.
		/// </summary>
		[Obsolete]
		public long MemoryTotal
		{
			get { return 0; }
		}
		#endregion // Memory

		#region DeviceMemory

		public DeviceMemory DeviceMemory
		{
			get { return memory; }
			set { memory = value; }
		}
		#endregion

		#region MDMProfiles

		public DeviceMDMProfile[] MDMProfiles
		{
			// Returns null rather than an empty array when there are no profiles, so callers must
			// check for null. The memory card, adapter, plugin and deployment array properties
			// follow the same rule.
			get
			{
				if (mdmProfiles.Count <= 0)
				{
					return null;
				}
				else
				{
					return mdmProfiles.ToArray();
				}
			}
			// Replaces the contents in place under the lock; a null value just empties the list.
			set {
                lock (mdmProfiles)
                {
                    mdmProfiles.Clear();
                    if (value != null)
                    {
                        mdmProfiles.AddRange(value);
                    }
                }
            }
		}

		/// <summary>
		/// Null profiles are skipped, but duplicates are not checked, so the same checksum can be
		/// stored twice.
		/// </summary>
		public void AddMDMProfile(DeviceMDMProfile p)
		{
            lock (mdmProfiles)
            {
                if (p != null)
                {
                    mdmProfiles.Add(p);
                }
            }
		}

		/// <summary>
		/// Removes only the first profile with an equal Checksum. The break right after Remove
		/// stops the foreach before it moves on over the changed list, which List enumeration would
		/// reject.
		/// </summary>
		public void RemoveMDMProfile(DeviceMDMProfile p)
		{
            lock (mdmProfiles)
            {
                foreach (DeviceMDMProfile compare in mdmProfiles)
                {
                    if (p.Checksum == compare.Checksum)
                    {
                        mdmProfiles.Remove(compare);
                        break;
                    }
                }
            }
		}

		/// <summary>
		/// Matches on Checksum alone, not on object identity.
		/// </summary>
		public bool HasMDMProfile(DeviceMDMProfile p)
		{
            bool returnValue = false;
            lock (mdmProfiles)
            {   
                foreach (DeviceMDMProfile compare in mdmProfiles)
                {
                    if (p.Checksum == compare.Checksum)
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
			return returnValue;
		}

		public void ClearMDMProfiles()
		{
            lock (mdmProfiles)
            {
                mdmProfiles.Clear();
            }
		}

		#endregion

		#region DeviceSupported
		public DeviceSupport Supports
		{
			get { return this.supports; }
			set { this.supports = value; }
		}
		#endregion // DeviceSupported

		#region DeviceBattery
		public DeviceBattery DeviceBattery
		{
			get { return battery; }
			set { battery = value; }
		}
		#endregion

		#region DeviceSecurity
		public DeviceSecurity DeviceSecurity
		{
			get { return security; }
			set { security = value; }
		}
		#endregion

		#region EngineHostVersion
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string EngineHostVersion
		{
			get { return (this.engineHostVersion); }
			set { this.engineHostVersion = value; }
		}
		#endregion

		#region EngineVersion
		[WelronixAttribute(WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search)]
		public string EngineVersion
		{
			get { return (this.engineVersion); }
			set { this.engineVersion = value; }
		}
		#endregion

		#region ControlVersion
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string ControlVersion
		{
			get { return (this.controlVersion); }
			set { this.controlVersion = value; }
		}
		#endregion

		#region EngineRoot
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string EngineRoot
		{
			get { return this.engineRoot; }
			set { this.engineRoot = value; }
		}
		#endregion // EngineRoot

		#region MemoryCards
		public DeviceMemoryCard[] MemoryCards
		{
			get {
				DeviceMemoryCard[] retval;
				lock (memCards)
				{
					// Returns null rather than an empty array when no cards are stored.
					retval = memCards.Count > 0 ? memCards.ToArray() : null;
				}
				return retval;
			}
			set {
                lock (memCards)
                {
                    memCards.Clear();
                    if (value != null)
                    {
                        memCards.AddRange(value);
                    }
                }
            }
		}

		public void AddMemoryCard(DeviceMemoryCard mc)
		{
            lock (memCards)
            {
                if (mc != null)
                {
                    memCards.Add(mc);
                }
            }
		}

		/// <summary>
		/// Matches by Name with case-sensitive Equals and removes the first match. The break stops
		/// enumeration as soon as the list has changed.
		/// </summary>
		public void RemoveMemoryCard(DeviceMemoryCard mc)
		{
            lock (memCards)
            {
                foreach (DeviceMemoryCard card in memCards)
                {
                    if (card.Name.Equals(mc.Name))
                    {
                        memCards.Remove(card);
                        break;
                    }
                }
            }
		}

		/// <summary>
		/// Returns the first card whose Name equals cardName exactly, or null when there is none.
		/// </summary>
		public DeviceMemoryCard GetMemoryCard(string cardName)
		{
			DeviceMemoryCard card = null;
            lock (memCards)
            {
                foreach (DeviceMemoryCard c in memCards)
                {
                    if (c.Name.Equals(cardName))
                    {
                        card = c;
                        break;
                    }
                }
            }
			return card;
		}

		public bool HasMemoryCard(DeviceMemoryCard mc)
		{
			bool returnValue = false;
            lock (memCards)
            {
                foreach (DeviceMemoryCard card in memCards)
                {
                    if (card.Name.Equals(mc.Name))
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
			return returnValue;
		}
		#endregion

		#region Adapters
		public DeviceAdapter[] Adapters
		{
			// After the adapters are replaced, the cached wifi MAC is re-derived from the adapter
			// named wifi, with no fallback to other adapters. This runs after the lock is
			// released; GetAdapter takes the lock again itself.
			set {
                lock (adapters)
                {
                    adapters.Clear();
                    if (value != null)
                    {
                        adapters.AddRange(value);
                    }
                }
				this.wifimacaddress = GetMacAddress("wifi", false).NotNull();
			}
			get {
				DeviceAdapter[] retval;
				lock (adapters)
				{
					retval = adapters.Count > 0 ? adapters.ToArray() : null;
				}
				return retval;
			}
		}

		public void AddAdapter(DeviceAdapter a)
		{
            lock (adapters)
            {
                if (a != null && a.Name.HasContent())
                {
                    adapters.Add(a);
                }
            }
            // This check runs outside the lock and even for non-null adapters rejected above. Only an
            // adapter named wifi, in any case, refreshes the cached wifi MAC.
            if (a != null && a.Name.NotNull().Equals("wifi", StringComparison.CurrentCultureIgnoreCase))
            {
                this.wifimacaddress = a.Mac.NotNull();
            }
		}

		/// <summary>
		/// Needs a named adapter. Names are compared case-sensitively here, while GetAdapter and
		/// HasAdapter ignore case.
		/// </summary>
		public void RemoveAdapter(DeviceAdapter a)
		{
            lock (adapters)
            {
                foreach (DeviceAdapter adapter in adapters)
                {
                    if (a.Name.HasContent() && adapter.Name.Equals(a.Name))
                    {
                        adapters.Remove(adapter);
                        break;
                    }
                }
            }
		}
		
		/// <summary>
		/// Case-insensitive lookup under the current culture. It returns the first match, or null
		/// when there is none.
		/// </summary>
		public DeviceAdapter GetAdapter(string name)
        {
            DeviceAdapter adapter = null;
            lock (adapters)
            {
                foreach (DeviceAdapter a in adapters)
                {
                    if (a.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        adapter = a;
                        break;
                    }
                }
            }
            return adapter;
        }

        public bool HasAdapter(DeviceAdapter a)
        {
            bool returnValue = false;
            lock (adapters)
            {
                foreach (DeviceAdapter adapter in adapters)
                {
                    // An adapter without a name never matches, even if the stored list holds one
                    // without a name.
                    if (a.Name.HasContent() && adapter.Name.Equals(a.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
            return returnValue;
        }

		public bool HasMacAddress(string macaddress)
		{
			bool returnValue = false;
            lock (adapters)
            {
                foreach (DeviceAdapter a in adapters)
                {
                    if (a.Mac.NotNull().IsEqual(macaddress, false))
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
			return returnValue;
		}
        #endregion //Adapters

		#region GetMacAddress
		/// <summary>
		/// Prefers the wifi adapter and falls back to any adapter that has a MAC.
		/// </summary>
		public string GetMacAddress()
		{
			return this.GetMacAddress("wifi", true);
		}

		/// <summary>
		/// Take adapters [bt with MAC A, wifi without a MAC]. Asking for wifi with fallback finds
		/// wifi, sees no MAC, then scans in list order and returns A. Without fallback it returns
		/// the wifi adapter's own empty MAC. When no adapter matches and fallback is off, the
		/// result is null.
		/// </summary>
		public string GetMacAddress(string adaptername, bool allowOtherIfNotExists)
		{
			string retval = null;

			DeviceAdapter wifi = this.GetAdapter(adaptername);
			if (wifi != null)
			{
				retval = wifi.Mac;
			}

			// The fallback runs when the named adapter is missing or has no MAC; the first adapter
			// in list order that has a MAC wins.
			if (!(retval.HasContent()) && allowOtherIfNotExists)
			{
				lock (adapters)
				{
					foreach (DeviceAdapter a in adapters)
					{
						if (a.Mac.HasContent())
						{
							retval = a.Mac;
							break;
						}
					}
				}
			}


			return retval;
		}
		#endregion // GetMacAddress

		#region WifiMacAddress
		[WelronixAttribute(WelronixAttributeFlag.Condition)]
		public string WifiMacAddress
		{
			get
			{
				// Uses the cache when it has content. Otherwise it looks up the wifi adapter
				// without fallback, which can yield null.
				if (!wifimacaddress.HasContent())
				{
					return this.GetMacAddress("wifi", false);
				}
				else
				{
					return this.wifimacaddress;
				}
			}
		}
		#endregion // WifiMacAddress

		#region Plugins
		public DevicePlugin[] Plugins
		{
			set {
                lock (plugins)
                {
                    plugins.Clear();
                    if (value != null)
                    {
                        plugins.AddRange(value);
                    }
                }
            }
			get
			{
				DevicePlugin[] retval;
				lock (plugins)
				{
					// Returns null rather than an empty array when no plugins are stored.
					retval = plugins.Count > 0 ? plugins.ToArray() : null;
				}
				return retval;
			}
		}

		/// <summary>
		/// Makes no null check and no duplicate check. XmlWrite skips null entries when it writes
		/// plugins under the engine element.
		/// </summary>
		public void AddPlugin(DevicePlugin p)
		{
            lock (plugins)
            {
                plugins.Add(p);
            }
		}

		/// <summary>
		/// Matches the first plugin with an equal Id, and, when checkVersion is set, an equal
		/// Version too. An Id match with another version is passed over and the search goes on.
		/// PluginType is not compared here, unlike in HasPlugin.
		/// </summary>
		public void RemovePlugin(DevicePlugin plugin, bool checkVersion)
		{
            lock (plugins)
            {
                foreach (DevicePlugin compare in plugins)
                {
                    if (compare.Id.Equals(plugin.Id))
                    {
                        if ((!checkVersion) || (compare.Version.Equals(plugin.Version)))
                        {
                            plugins.Remove(compare);
                            break;
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Requires an equal Id and an equal PluginType; checkVersion adds an exact Version match.
		/// </summary>
		public bool HasPlugin(DevicePlugin plugin, bool checkVersion)
		{
			bool returnValue = false;
            lock (plugins)
            {
                foreach (DevicePlugin p in plugins)
                {
                    if (p.Id.Equals(plugin.Id) && p.PluginType == plugin.PluginType)
                    {
                        if (!checkVersion)
                        {
                            returnValue = true;
                            break;
                        }
                        else if (p.Version.Equals(plugin.Version))
                        {
                            returnValue = true;
                            break;
                        }
                    }
                }
            }
			return returnValue;
		}

		/// <summary>
		/// Case-insensitive Id lookup over the current list, done without taking the lock. It
		/// returns the first match, or null.
		/// </summary>
		public DevicePlugin GetPlugin(string id)
		{
			DevicePlugin retval = null;
			if (plugins != null && plugins.Count > 0)
			{
				foreach (DevicePlugin p in plugins)
				{
					if (p.Id.Equals(id, StringComparison.CurrentCultureIgnoreCase))
					{
						retval = p;
						break;
					}
				}
			}
			return retval;
		}
		#endregion

		#region Certificates
		[Obsolete("Certificates is deprecated, please use CertList instead.")]
		public DeviceCertificate[] Certificates
		{
			// The obsolete array properties return snapshots, while CertList and AppList return
			// the live lists.
			get { return this.certs.ToArray(); }
		}

		public DeviceCertificateList CertList
		{
			get { return this.certs; }
		}
		#endregion // Certificates

		#region Applications
		[Obsolete("Applications is deprecated, please use AppList instead.")]
		public DeviceApplication[] Applications
		{
			get { return this.apps.ToArray(); }
		}

		public DeviceApplicationList AppList
		{
			get { return this.apps; }
		}
		#endregion

		#region DeploymentInfo
		/// <summary>
		/// Merges into an existing record with the same DeploymentId through that record's Update
		/// method, or appends the record when none exists. A merged record keeps its place in the
		/// list.
		/// </summary>
		public void UpdateDeploymentInfo(Deploy.TargetDeploymentInfo tdi)
		{
            lock (deploymentInfo)
            {
                Deploy.TargetDeploymentInfo found = null;
                foreach (Deploy.TargetDeploymentInfo d in deploymentInfo)
                {
                    if (d.DeploymentId.Equals(tdi.DeploymentId))
                    {
                        found = d;
                        break;
                    }
                }

                if (found != null)
                {
                    found.Update(tdi);
                }
                else
                {
                    deploymentInfo.Add(tdi);
                }
            }
		}

		/// <summary>
		/// Unlike UpdateDeploymentInfo, this replaces the whole record. Any entry with the same
		/// DeploymentId is removed and the new one appended, so it moves to the end: [A1, B] plus
		/// A2 gives [B, A2].
		/// </summary>
		public void AddDeploymentInfo(Deploy.TargetDeploymentInfo tdi)
		{
            lock (deploymentInfo)
            {
                foreach (Deploy.TargetDeploymentInfo d in deploymentInfo)
                {
                    if (d.DeploymentId.Equals(tdi.DeploymentId))
                    {
                        deploymentInfo.Remove(d);
                        break;
                    }
                }
                deploymentInfo.Add(tdi);
            }
		}

		/// <summary>
		/// Adds each entry in order, so when the array repeats a DeploymentId the last one wins. A
		/// null array is ignored.
		/// </summary>
		public void AddDeploymentInfo(Deploy.TargetDeploymentInfo[] list)
		{
			if (list != null)
			{
				foreach (Deploy.TargetDeploymentInfo tdi in list)
				{
					AddDeploymentInfo(tdi);
				}
			}
		}

		public Deploy.TargetDeploymentInfo[] DeploymentInfo
		{
			set {
				lock (deploymentInfo)
				{
					deploymentInfo.Clear();
					if (value != null)
					{
						deploymentInfo.AddRange(value);
					}
				}
			}
			get {
				Deploy.TargetDeploymentInfo[] retval;
				lock (deploymentInfo)
				{
					// Returns null rather than an empty array when no records are stored.
					retval = deploymentInfo.Count > 0 ? deploymentInfo.ToArray() : null;
				}
				return retval;
			}
		}

		public void RemoveDeploymentInfo(Deploy.TargetDeploymentInfo d)
		{
            lock (deploymentInfo)
            {
                foreach (Deploy.TargetDeploymentInfo dep in deploymentInfo)
                {
                    if (dep.DeploymentId.Equals(d.DeploymentId))
                    {
                        deploymentInfo.Remove(dep);
                        break;
                    }
                }
            }
		}

		public bool HasDeploymentInfo(Deploy.TargetDeploymentInfo d)
		{
			bool returnValue = false;
            lock (deploymentInfo)
            {
                foreach (Deploy.TargetDeploymentInfo t in deploymentInfo)
                {
                    if (t.DeploymentId.Equals(d.DeploymentId))
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
			return returnValue;
		}
		#endregion // DeploymentInfo

		#region DeviceConnectivity
		[WelronixAttribute(WelronixAttributeFlag.Search)]
		public DeviceConnectivity Connectivity
		{
			get
			{
				return this.connectivity;
			}
			// Stores the value as given. Nothing here checks it against status or LastConnected.
			set {
				this.connectivity = value;
			}
		}

		/// <summary>
		/// The order of checks matters. The Normal flag is tested before Created, so a status
		/// holding both takes the Normal branch. Within Normal, a set Connected flag wins over
		/// offline mode. A status with neither Normal nor Created rates Bad.
		/// </summary>
		public DeviceConnectivity UpdateConnectivity()
		{
			if (HasStatus(DeviceStatus.Normal))
			{
				if (HasStatus(DeviceStatus.Connected))
				{
					//Device is online
					connectivity = DeviceConnectivity.Online;
				}
				else if (mode == DeviceMode.offline)
				{
					//Device is in offline mode!
					connectivity = DeviceConnectivity.Offline;
				}
				else
				{
					//Device is offline, test if it has been offline for more than connectivityOkHours
					int diffHours = (int)Math.Floor(System.DateTime.Now.Subtract(System.DateTime.FromFileTime(this.LastConnected)).TotalHours);
					// diffHours is the floor of the hours since LastConnected. 168.9 hours counts
					// as 168 and stays Ok, 169.2 hours becomes Poor, and 673 hours becomes Bad. A
					// LastConnected in the future gives a negative difference and rates Ok.
					if ((LastConnected > 0) && (diffHours <= connectivityOkHours))
					{
						//Ok connectivity status (has been connected within the last 7 days)
						connectivity = DeviceConnectivity.Ok;
					}
					else if ((LastConnected > 0) && (diffHours <= connectivityPoorHours))
					{
						//Client hasn't been connected for more than connectivityOkHours, 
						//but is less than connectivityPoorHours
						connectivity = DeviceConnectivity.Poor;
					}
					else
					{
						//Client has been offline more than 4 weeks, BAD connectivity
						connectivity = DeviceConnectivity.Bad;
					}
				}
			}
			else if (HasStatus(DeviceStatus.Created))
			{
				// A device that has only been created and never marked Normal has no rating yet.
				connectivity = DeviceConnectivity.None;
			}
			else
			{
				// Device status is invalid, don't know what to do here...
				connectivity = DeviceConnectivity.Bad;
			}
			return this.connectivity;
		}
		#endregion // DeviceConnectivity

		#region UpdateSync
		/// <summary>
		/// Sync is rated only while the Sync status flag is set, otherwise it stays None. The gap
		/// is measured from X_Sync_LastSync up to X_Welronix_SyncUpdated, which defaults to now when
		/// that key is missing. A gap under 1 hour rates Active, under 24 hours Ok, and anything
		/// longer Poor. A zero or missing X_Sync_FirstSync rates Never.
		/// </summary>
		public DeviceSync UpdateSync()
		{
			// Reset first, so a device without the Sync flag reports None even if it was rated
			// before.
			sync = DeviceSync.None;
			if (HasStatus(DeviceStatus.Sync))
			{
				// The metadata lookups need meta to be set; both public constructors make sure it
				// is.
				if (meta.GetLong("X_Sync_FirstSync", 0, false) > 0)
				{
					System.DateTime lastupdated = System.DateTime.FromFileTime(meta.GetLong("X_Welronix_SyncUpdated", System.DateTime.Now.ToFileTime(), false));
					System.DateTime lastsync = System.DateTime.FromFileTime(meta.GetLong("X_Sync_LastSync", 0, false));
					// With the last sync at 09:00 and the updated stamp at 09:40 the gap is about
					// 0.67 hours, rated Active. A stamp of 14:00 gives 5 hours, rated Ok. A stamp
					// at 10:00 the next day gives 25 hours, rated Poor.
					TimeSpan diff = lastupdated.Subtract(lastsync);

					if (diff.TotalHours < 1)
					{
						sync = DeviceSync.Active;
					}
					else if (diff.TotalHours < 24)
					{
						sync = DeviceSync.Ok;
					}
					else
					{
						sync = DeviceSync.Poor;
					}
				}
				else
				{
					sync = DeviceSync.Never;
				}
			}

			return sync;
		}
		#endregion


		#endregion // Properties


		#region Xml Node Methods
		public override string XmlNodeName
		{
			get { return XMLNODENAME; }
		}

		/// <summary>
		/// Builds on the element the base writes, then adds attributes, child elements and, for
		/// Backup or Upload, the list sections. XmlReadValues reads back the same names.
		/// </summary>
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = base.XmlWrite(doc, wt);

			XmlHelper.AppendAttribute(doc, node, "user", user);

			XmlHelper.AppendAttribute(doc, node, "profile", this.profile);
			XmlHelper.AppendAttribute(doc, node, "useragent", userAgent);
			XmlHelper.AppendAttribute(doc, node, "connectivity", connectivity.ToString());
			XmlHelper.AppendAttribute(doc, node, "mode", mode.ToString());
			XmlHelper.AppendAttribute(doc, node, "sync", sync.ToString());
			// Supports and restrictions are written as numbers, while connectivity, mode, sync and
			// ownership are written as enum names. The reader parses both forms back.
			XmlHelper.AppendAttribute(doc, node, "supports", ((int)supports).ToString());
			XmlHelper.AppendAttribute(doc, node, "restrictions", ((int)restrictions).ToString());
			XmlHelper.AppendAttribute(doc, node, "ownership", ownership.ToString());
			
			XmlElement elem = doc.CreateElement("status");
			DeviceStatus nodeStatus = status;
			// On Upload the Connected bit is left out of the written status. The XOR clears it
			// only because the test has just confirmed that it is set. For example,
			// Normal|Connected is uploaded as Normal, and the in-memory status is unchanged.
			if (wt == XmlWriteType.Upload && (((int)nodeStatus & (int)DeviceStatus.Connected)>0))
			{
				nodeStatus = nodeStatus ^ DeviceStatus.Connected;
			}
			elem.InnerText = nodeStatus.ToString();
			node.AppendChild(elem);

			XmlHelper.AppendElementInnerText(doc, node, "updateflag", this.update.ToString());

			if (imei.HasContent())
			{
				XmlHelper.AppendElementInnerText(doc, node, "imei", imei);
			}

			if (phoneNumber.HasContent())
			{
				XmlHelper.AppendElementInnerText(doc, node, "phonenumber", phoneNumber);
			}

			// Written whenever policy is non-null, even when it is empty. The identity strings
			// around it are written only when they have content.
			if (policy != null)
			{
				XmlHelper.AppendElementInnerText(doc, node, "policy", policy);
			}

			if (oemid.HasContent())
			{
				XmlHelper.AppendElementInnerText(doc, node, "oemid", oemid);
			}

			if (serial.HasContent())
			{
				XmlHelper.AppendElementInnerText(doc, node, "serial", serial);
			}

			if (easid.HasContent())
			{
				XmlHelper.AppendElementInnerText(doc, node, "easid", easid);
			}

			if (imsi.HasContent())
			{
				XmlHelper.AppendElementInnerText(doc, node, "imsi", imsi);
			}
			// The timestamps are always written as raw long values, zeros included.
			XmlHelper.AppendElementInnerText(doc, node, "lastconnected", lastConnected.Value.ToString());
			XmlHelper.AppendElementInnerText(doc, node, "lastdeviceupdate", lastDeviceUpdate.Value.ToString());
			XmlHelper.AppendElementInnerText(doc, node, "lastwelronixupdate", lastWelronixUpdate.Value.ToString());
			XmlHelper.AppendElementInnerText(doc, node, "lastsystemupdate", lastSystemUpdate.Value.ToString());
			XmlHelper.AppendElementInnerText(doc, node, "lastlocationupdate", lastLocationUpdate.Value.ToString());
			XmlHelper.AppendElementInnerText(doc, node, "firstregdate", firstRegistrationDate.Value.ToString());

			if (os != null)
			{
				node.AppendChild(os.XmlWrite(doc, wt));
			}

			if (model != null)
			{
				// The model is always written with the Backup write type, whatever wt is.
				node.AppendChild(model.XmlWrite(doc, XmlWriteType.Backup));
			}

			if (processor != null)
			{
				node.AppendChild(processor.XmlWrite(doc, wt));
			}

			if (security != null)
			{
				node.AppendChild(security.XmlWrite(doc, wt));
			}

			if (memory != null)
			{
				node.AppendChild(memory.XmlWrite(doc, wt));
			}

			if (battery != null)
			{
				node.AppendChild(battery.XmlWrite(doc, wt));
			}

			// The engine element, and with it the plugins, is written only when engineVersion has
			// content. Plugins of a device without an engine version are therefore left out of the
			// XML.
			if (this.engineVersion.HasContent())
			{
				XmlElement eng = doc.CreateElement("welronixengine");
				node.AppendChild(eng);

				XmlHelper.AppendAttribute(doc, eng, "hostversion", engineHostVersion);
				XmlHelper.AppendAttribute(doc, eng, "engineversion", engineVersion);
				XmlHelper.AppendAttribute(doc, eng, "controlversion", controlVersion);
				XmlHelper.AppendAttribute(doc, eng, "root", engineRoot);

                lock (plugins)
                {
                    if (plugins.Count > 0)
                    {
                        foreach (DevicePlugin plugin in plugins)
                        {
                            if (plugin != null)
                            {
                                eng.AppendChild(plugin.XmlWrite(doc, wt));
                            }
                        }
                    }
                }
			}

			// Uses WifiMacAddress, so an empty cache falls back to the wifi adapter's MAC.
			XmlHelper.AppendElementInnerText(doc, node, "wifimacaddress", this.WifiMacAddress.NotNull());

			// Cellular node elements
			XmlNode cellular = XmlHelper.AppendElement(doc, node, "network");

			XmlHelper.AppendAttribute(doc, cellular, "cntype", ((int)this.cellNetType).ToString());
			XmlHelper.AppendAttribute(doc, cellular, "crtype", ((int)cellRadioType).ToString());
			
			XmlHelper.AppendAttribute(doc, cellular, "cnstatus", ((int)cellNetStatus).ToString());
			XmlHelper.AppendAttribute(doc, cellular, "clstatus", ((int)cellLineStatus).ToString());

			XmlHelper.AppendAttribute(doc, cellular, "wnstatus", ((int)wifiNetStatus).ToString());

			XmlHelper.AppendAttribute(doc, cellular, "coperator", cellOperator);
			XmlHelper.AppendAttribute(doc, cellular, "csignal", cellSignalStrength.ToString());

			if (key != null)
			{
				XmlElement kn = doc.CreateElement("key");
				kn.InnerText = key;
				node.AppendChild(kn);
			}

			// The list sections are written only for Backup and Upload. The memory card, adapter
			// and MDM profile elements are then always present, possibly empty, because those
			// fields start as lists. Deployments appear only when there is at least one record.
			if (wt == XmlWriteType.Backup || wt == XmlWriteType.Upload)
			{

				if (this.cellInfo != null)
				{
					node.AppendChild(cellInfo.XmlWrite(doc, wt));
				}
					
				if (gps != null)
				{
					node.AppendChild(gps.XmlWrite(doc, wt));
				}

				if (certs != null)
				{
					node.AppendChild(certs.XmlWrite(doc, wt));
				}

                if (memCards != null)
				{
					node.AppendChild(GetMemoryCardsXml(doc, wt));
				}

                if (adapters != null)
				{
					node.AppendChild(GetAdaptersXml(doc, wt));
				}

				if (apps != null)
				{
					node.AppendChild(apps.XmlWrite(doc, wt));
				}
				
                if (deploymentInfo != null && deploymentInfo.Count > 0)
				{
					node.AppendChild(GetDeploymentsXml(doc, wt));
				}

                if (mdmProfiles != null)
                {
                    node.AppendChild(GetMDMProfilesXml(doc, wt));
                }
			}
			return node;
		}

		/// <summary>
		/// Each attribute read falls back to the current field value, so a missing attribute leaves
		/// its field unchanged. Enum.Parse throws on a name it does not know, and that exception
		/// escapes to the caller.
		/// </summary>
		public bool XmlReadValues(XmlNode node)
		{
			user = XmlHelper.GetAttribute(node, "user", this.user);

			profile = XmlHelper.GetAttribute(node, "profile", this.profile);
			userAgent = XmlHelper.GetAttribute(node, "useragent", this.userAgent);
			connectivity = (DeviceConnectivity)Enum.Parse(typeof(DeviceConnectivity), XmlHelper.GetAttribute(node, "connectivity", this.connectivity.ToString()), true);
			mode = (DeviceMode)Enum.Parse(typeof(DeviceMode), XmlHelper.GetAttribute(node, "mode", this.mode.ToString()), true);
			sync = (DeviceSync)Enum.Parse(typeof(DeviceSync), XmlHelper.GetAttribute(node, "sync", this.sync.ToString()), true);
			ownership = (DeviceOwnership)Enum.Parse(typeof(DeviceOwnership), XmlHelper.GetAttribute(node, "ownership", this.ownership.ToString()), true);
			supports = EnumUtil.FromNameOrNumericValue<DeviceSupport>(XmlHelper.GetAttribute(node, "supports", this.supports.ToString()));
			restrictions = EnumUtil.FromNameOrNumericValue<DeviceRestrictions>(XmlHelper.GetAttribute(node, "restrictions", this.restrictions.ToString()));

			foreach (XmlNode n in node.ChildNodes)
			{
				// Child names are lowercased, so element matching ignores case. Unknown children
				// are skipped.
				switch (n.Name.ToLower())
				{
					case "wifimacaddress":
						wifimacaddress = n.InnerText.NotNull();
						break;
					case "status":
						// Assigned directly rather than through SetStatus, so connectivity is not
						// recomputed here. That happens below, and only when no rating was read.
						status = (DeviceStatus)Enum.Parse(typeof(DeviceStatus), n.InnerText, true);
						break;
					case "updateflag":
						// Text that TryParse cannot read leaves update at the enum's zero value,
						// not at its previous value.
						System.Enum.TryParse(n.InnerText, true, out update);
						break;
					case "policy":
						policy = n.InnerText;
						break;
					case "imei":
						imei = n.InnerText;
						break;
					case "oemid":
						oemid = n.InnerText;
						break;
					case "serial":
						serial = n.InnerText;
						break;
					case "easid":
						this.easid = n.InnerText;
						break;
					case "imsi":
						imsi = n.InnerText;
						break;
					case "phonenumber":
						phoneNumber = n.InnerText;
						break;
					case "key":
						key = n.InnerText;
						break;
					case "lastconnected":
                        // long.Parse throws on empty or non-numeric text, which aborts the read.
                        this.lastConnected.Value = long.Parse(n.InnerText);
						break;
					case "lastdeviceupdate":
						this.lastDeviceUpdate.Value = long.Parse(n.InnerText);
						break;
					case "lastwelronixupdate":
						this.lastWelronixUpdate.Value = long.Parse(n.InnerText);
						break;
					case "lastsystemupdate":
						this.lastSystemUpdate.Value = long.Parse(n.InnerText);
						break;
					case "lastlocationupdate":
						this.lastLocationUpdate.Value = long.Parse(n.InnerText);
						break;
					case "firstregdate":
						this.firstRegistrationDate.Value = long.Parse(n.InnerText);
						break;
					case "network":
						cellNetType = EnumUtil.FromNameOrNumericValue<CellularNetworkType>(XmlHelper.GetAttribute(n, "cntype"));
						cellRadioType = EnumUtil.FromNameOrNumericValue<CellularRadioType>(XmlHelper.GetAttribute(n, "crtype"));
						cellNetStatus = EnumUtil.FromNameOrNumericValue<CellularNetworkStatus>(XmlHelper.GetAttribute(n, "cnstatus"));
						cellLineStatus = EnumUtil.FromNameOrNumericValue<CellularLineStatus>(XmlHelper.GetAttribute(n, "clstatus"));
						wifiNetStatus = EnumUtil.FromNameOrNumericValue<WifiNetworkStatus>(XmlHelper.GetAttribute(n, "wnstatus"));
						cellOperator = XmlHelper.GetAttribute(n, "coperator");
						// The signal strength is read with 0 passed as its default.
						cellSignalStrength = XmlHelper.GetAttributeAsInt(n, "csignal", 0);
						break;
					case "os":
						os = new DeviceOS(n);
						break;
					case "battery":
						battery = new DeviceBattery(n);
						break;
					case "model":
						// An existing model is read into in place rather than replaced, unlike the
						// other sub-objects, which are built new from their nodes.
						if (model == null)
						{
							model = new DeviceModel(n);
						}
						else
						{
							model.XmlRead(n);
						}
						break;
					case "processor":
						processor = new DeviceProcessor(n);
						break;
					case "security":
						security = new DeviceSecurity(n);
						break;
					case "memory":
						memory = new DeviceMemory(n);
						break;
					case "cellinfo":
						cellInfo = new CellInfo(n);
						break;
					case "gpsinfo":
						gps = new GPSInfo(n);
						break;
					case "welronixengine":
						// hostversion, root and engineversion must be present. Indexing Attributes
						// gives null for a missing attribute, and reading Value from it then
						// throws. Only controlversion has a default.
						this.engineHostVersion = n.Attributes["hostversion"].Value;
						this.engineRoot = n.Attributes["root"].Value;
						this.engineVersion = n.Attributes["engineversion"].Value;
						this.controlVersion = XmlHelper.GetAttribute(n, "controlversion", "0.0.0");

						this.SetPlugins(n);

						break;
					case "plugins":
						// Both this element and the engine element reload the plugins, so
						// whichever comes later in document order wins.
						this.SetPlugins(n);
						break;
					case "certs":
						certs.XmlRead(n);
						break;
					case "memcards":
						this.SetMemoryCards(n);
						break;
					case "adapters":
						this.SetAdapters(n);
						break;
					case "applications":
						apps.XmlRead(n);
						break;
					case "deployments":
						this.SetDeployments(n);
						break;
					case "mdmprofiles":
						this.SetMDMProfiles(n);
						break;
				}
			}

						
			// A connectivity or sync value whose numeric value is zero, whether read from the node
			// or left at zero because the attribute was absent, is recomputed from status and the
			// clock. A nonzero value is kept as stored, even when it is out of date.
			if ((int)connectivity == 0)
			{
				UpdateConnectivity();
			}
			
			if ((int)sync == 0)
			{
				UpdateSync();
			}

			return true;
		}

		public override bool XmlRead(XmlNode node)
		{
			// The base read runs first, and this class's values are read only if it succeeds.
			bool retval = base.XmlRead(node);
			if (retval == true)
			{
				retval = XmlReadValues(node);
			}
			return retval;
		}

		public void SetPlugins(System.Xml.XmlNode node)
		{
			// Replaces the list object instead of clearing it, so the previous list is dropped.
			// Only children named plugin, ignoring case, are kept.
			plugins = new List<DevicePlugin>();

			if (node.ChildNodes != null && node.ChildNodes.Count > 0)
			{
				foreach (XmlNode n in node.ChildNodes)
				{
					if (n.Name.Equals("plugin", StringComparison.CurrentCultureIgnoreCase))
					{
						plugins.Add(new DevicePlugin(n));
					}
				}
			}
		}

		public XmlNode GetPluginsXml(XmlDocument doc, XmlWriteType wt)
		{
			// Writes each plugin in list order under a plugins element, the element name
			// XmlReadValues also accepts.
			XmlElement elem = doc.CreateElement("plugins");

            lock (plugins)
            {
                foreach (DevicePlugin plugin in plugins)
                {
                    elem.AppendChild(plugin.XmlWrite(doc, wt));
                }
            }

			return elem;
		}

        /// <summary>
        /// Clears in place under the lock and takes every child node with no name filter, unlike
        /// the memory card and adapter readers.
        /// </summary>
        public void SetMDMProfiles(XmlNode node)
        {
            lock (mdmProfiles)
            {
                mdmProfiles.Clear();
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    foreach (XmlNode n in node.ChildNodes)
                    {
                        mdmProfiles.Add(new DeviceMDMProfile(n));
                    }
                }
            }
        }

        public XmlNode GetMDMProfilesXml(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement elem = doc.CreateElement("mdmprofiles");

            lock (mdmProfiles)
            {
                foreach (DeviceMDMProfile profile in mdmProfiles)
                {
                    elem.AppendChild(profile.XmlWrite(doc, wt));
                }
            }

            return elem;
        }

		/// <summary>
		/// Clears in place under the lock and keeps only children carrying the memory card element
		/// name.
		/// </summary>
		public void SetMemoryCards(XmlNode node)
		{
            lock (memCards)
            {
                memCards.Clear();
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    foreach (XmlNode n in node.ChildNodes)
                    {
                        if (n.Name.Equals(DeviceMemoryCard.XMLNODENAME, StringComparison.CurrentCultureIgnoreCase))
                        {
                            memCards.Add(new DeviceMemoryCard(n));
                        }
                    }
                }
            }
		}


		public XmlNode GetMemoryCardsXml(XmlDocument doc, XmlWriteType wt)
		{
			XmlElement elem = doc.CreateElement("memcards");

			lock (memCards)
			{
				foreach (DeviceMemoryCard mc in memCards)
				{
					elem.AppendChild(mc.XmlWrite(doc, wt));
				}
			}

			return elem;
		}

		/// <summary>
		/// Does not refresh the cached wifi MAC; XmlReadValues reads that from its own
		/// wifimacaddress element.
		/// </summary>
		public void SetAdapters(XmlNode node)
		{
            lock (adapters)
            {
                adapters.Clear();
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    foreach (XmlNode n in node.ChildNodes)
                    {
                        if (n.Name.Equals(DeviceAdapter.XMLNODENAME, StringComparison.CurrentCultureIgnoreCase))
                        {
                            adapters.Add(new DeviceAdapter(n));
                        }
                    }
                }
            }
		}

		public XmlNode GetAdaptersXml(XmlDocument doc, XmlWriteType wt)
		{
			XmlElement elem = doc.CreateElement("adapters");

			lock (adapters)
			{
				foreach (DeviceAdapter m in adapters)
				{
					elem.AppendChild(m.XmlWrite(doc, wt));
				}
			}

			return elem;
		}

		/// <summary>
		/// Starts a new list, then adds each matching child through AddDeployment. A repeated
		/// DeploymentId keeps only the last record, and the policy is re-derived as each record
		/// arrives. The child name is lowercased before it is compared with the deployment element
		/// name.
		/// </summary>
		public void SetDeployments(XmlNode node)
		{
			deploymentInfo = new List<Deploy.TargetDeploymentInfo>();

			if (node.ChildNodes != null && node.ChildNodes.Count > 0)
			{
				foreach (XmlNode n in node.ChildNodes)
				{
					if (n.Name.ToLower().Equals(Remote.Deploy.TargetDeploymentInfo.XMLNODENAME))
					{
						AddDeployment(n);
					}
				}
			}
		}

		public XmlNode GetDeploymentsXml(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode retval;
			lock (deploymentInfo)
			{
				// Takes a snapshot array under the lock and hands it to the static writer. An
				// empty list becomes null, which yields an empty deployments element.
				retval = GetDeploymentsXml( deploymentInfo.Count > 0 ? deploymentInfo.ToArray() : null, doc, wt);
			}
			return retval;
		}

		public static XmlNode GetDeploymentsXml(Deploy.TargetDeploymentInfo[] tdia, XmlDocument doc, XmlWriteType wt)
		{
			XmlElement elem = doc.CreateElement("deployments");

			if (tdia != null)
			{
				foreach (Remote.Deploy.TargetDeploymentInfo t in tdia)
				{
					elem.AppendChild(t.XmlWrite(doc, wt));
				}
			}

			return elem;
		}

		/// <summary>
		/// Parse and add failures are rethrown wrapped, with the node's outer XML included in the
		/// message.
		/// </summary>
		public void AddDeployment(XmlNode node)
		{
			try
			{
				Remote.Deploy.TargetDeploymentInfo tdi = new Remote.Deploy.TargetDeploymentInfo(node);
				this.AddDeploymentInfo(tdi);
				// When the new record carries policy info, the policy becomes the first policy id
				// of the record with policy info that has the largest Time. Records A at 100 with
				// p1 and B at 250 with p2 give p2, even if A was added last. Records with a Time
				// of zero or less never win, because the search starts at 0.
				if (tdi.PolicyInfo != null)
                {
                    // use the latest policy info!
                    long time = 0;

                    lock (deploymentInfo)
                    {
                        foreach (Remote.Deploy.TargetDeploymentInfo info in deploymentInfo)
                        {
                            if (info.PolicyInfo != null && info.Time > time)
                            {
                                time = info.Time;
                                this.policy = info.PolicyInfo[0].PolicyId;
                            }
                        }
                    }
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Device.AddDeployment: Exception when parsing TargetDeploymentInfo, xml=" + node.OuterXml, ex);
			}
		}
		#endregion // Xml

	}
}
