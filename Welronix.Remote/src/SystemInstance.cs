/*
 * Holds the record of one system instance and moves it to and from an XML element named
 * "instance". The record covers cluster and instance names, a numeric id, version data, listener
 * endpoint, heartbeat, start time, license and hardware details, a master URL and cultures. The
 * first constructor fills the fields from arguments. The XML constructor fills them through
 * XmlRead and throws if the element name does not match. When no id is supplied, both paths derive
 * one from a CRC32 of the instance name. Clone goes back through the first constructor, and the
 * license serial and hardware id feed the validation code.
 */
using System;
using Welronix.Checksum;
using Welronix.Remote.Culture;
using Welronix.Util;
using Welronix.Xml;
using System.Xml;
using System.Collections.Generic;
using System.Text;

namespace Welronix.Remote
{
	public class SystemInstance : IXmlReadWrite, ISystemInstance, ICloneable
	{
		public static String XMLNODENAME = "instance";
		public SystemInstance (string clusterName, string instanceName, long instanceId, string signature, string version, string versionName, string build, int listenerPort, string listenerAddress, int heartbeat, DateTime startTime, string licenseName, string licenseDisplayName, string licenseSerial, string hardwareId, string masterUrl, List<CultureDefinition> cultures)
		{
			this.clusterName = clusterName;
			this.instanceName = instanceName;
			// Zero means no id was given, so the id becomes the CRC32 of the instance name's UTF-8
			// bytes widened to long. Any other value, negative ones included, is kept as passed.
			this.instanceId = instanceId != 0? instanceId: (long)Crc32.GetStringCRC32 (instanceName, Encoding.UTF8);
			this.signature = signature;
			this.version = version;
			this.versionName = versionName;
			this.build = build;
			this.listenerPort = listenerPort;
			this.listenerAddress = listenerAddress;
			this.heartbeat = heartbeat;
			this.startTime = startTime;
			this.licenseName = licenseName;
			this.licenseSerial = licenseSerial;
			this.licenseDisplayName = licenseDisplayName;
			this.hardwareId = hardwareId;
			this.masterUrl = masterUrl;
			// Copies the list so later changes to the caller's list don't reach this instance,
			// though the CultureDefinition objects themselves are shared. A null list makes the
			// List constructor throw.
			this.cultures = new List<CultureDefinition> (cultures);
		}
		public SystemInstance (XmlNode node) 
		{
			// XmlRead returns false only when the element name is not "instance". Parse errors
			// inside it propagate as their own exceptions.
			if (!XmlRead (node))
				throw new Exception ("Failed to read XmlNode!");
		}
		public string InstanceName {
			get {
				return instanceName;
			} set {
				instanceName = value;
			}
		}
		public string Name {
			get {
				return InstanceName;
			}
		}
		public long InstanceId {
			get {
				return instanceId;
			} set {
				instanceId = value;
			}
		}
		public string Id {
			get {
				// Decimal text of the numeric id, so an id of 42 gives "42".
				return instanceId.ToString ();
			}
		}
		public string ClusterName {
			get {
				return clusterName;
			}
		}
		public string Signature {
			get {
				return signature;
			}
		}
		public List<CultureDefinition> Cultures {
			get {
				// The getter hands out the internal list itself, so callers can change it in
				// place. The setter, by contrast, stores a copy.
				return cultures;
			} set {
				cultures = new List<CultureDefinition> (value);
			}
		}
		public string Version {
			get {
				return version;
			}
		}
		public string VersionName {
			get {
				return versionName;
			}
		}
		public string Build {
			get {
				return build;
			}
		}
		public int Heartbeat {
			get {
				return heartbeat;
			}
		}
		public int ListenerPort {
			get {
				return listenerPort;
			} set {
				listenerPort = value;
			}
		}
		public string ListenerAddress {
			get {
				return listenerAddress;
			} set {
				listenerAddress = value;
			}
		}
		public string LicenseName {
			get {
				return licenseName;
			}
		}
		public string LicenseDisplayName {
			get {
				return licenseDisplayName;
			}
		}
		public string LicenseSerial {
			get {
				return licenseSerial;
			}
		}
		public string HardwareId {
			get {
				return hardwareId;
			}
		}
		public string MasterUrl {
			get {
				return masterUrl;
			}
		}
		public string GetValidationCode ()
		{
			return HardwareUtil.GetValidationCode (licenseSerial, hardwareId);
		}
		public string GetValidationXML ()
		{
			// The license name and code are placed into the attribute text exactly as they are.
			return string.Format ("<validation name=\"{0}\" code=\"{1}\"/>", licenseName, GetValidationCode ());
		}
		public DateTime StartTime {
			get {
				return startTime;
			} set {
				startTime = value;
			}
		}
		public string XmlNodeName {
			get {
				return XMLNODENAME;
			}
		}

		public XmlNode XmlWrite (XmlDocument doc, XmlWriteType wt)
		{
			XmlElement node = doc.CreateElement (XMLNODENAME);
			XmlHelper.AppendAttribute (doc, node, "signature", signature);
			XmlHelper.AppendAttribute (doc, node, "version", version);
			XmlHelper.AppendAttribute (doc, node, "versionname", versionName);
			XmlHelper.AppendAttribute (doc, node, "build", build);
			XmlHelper.AppendAttribute (doc, node, "heartbeat", heartbeat.ToString ());
			XmlHelper.AppendAttribute (doc, node, "lport", listenerPort.ToString ());
			XmlHelper.AppendAttribute (doc, node, "laddress", listenerAddress);
			// Stored as a Windows file time, the count of 100-nanosecond ticks since the file-time
			// epoch. ToFileTime converts a local time to UTC first.
			XmlHelper.AppendAttribute (doc, node, "starttime", startTime.ToFileTime ().ToString ());
			XmlHelper.AppendAttribute (doc, node, "lname", licenseName);
			XmlHelper.AppendAttribute (doc, node, "ldname", licenseDisplayName);
			XmlHelper.AppendAttribute (doc, node, "lserial", licenseSerial);
			XmlHelper.AppendAttribute (doc, node, "iname", instanceName);
			XmlHelper.AppendAttribute (doc, node, "iid", instanceId.ToString ());
			XmlHelper.AppendAttribute (doc, node, "cname", clusterName);
			XmlHelper.AppendAttribute (doc, node, "hid", hardwareId);
			XmlHelper.AppendAttribute (doc, node, "murl", masterUrl);
			// The instance name also goes out as a child element. XmlRead takes the name from the
			// "iname" attribute only.
			XmlHelper.AppendElementInnerText (doc, node, "name", instanceName);
			XmlNode cs = XmlHelper.AppendElement (doc, node, "cultures");
			foreach (CultureDefinition cd in cultures)
				cs.AppendChild (cd.XmlWrite (doc, XmlWriteType.ForClient));
			
			return node;
		}
		public bool XmlRead (XmlNode node)
		{
			if (!node.Name.Equals (XMLNODENAME))
				return false;
			
			signature = XmlHelper.GetAttribute (node, "signature", "");
			version = XmlHelper.GetAttribute (node, "version");
			versionName = XmlHelper.GetAttribute (node, "versionname");
			build = XmlHelper.GetAttribute (node, "build");
			// int.Parse throws unless the heartbeat attribute holds integer text.
			heartbeat = int.Parse (XmlHelper.GetAttribute (node, "heartbeat"));
			// A missing port falls back to 11000.
			listenerPort = XmlHelper.GetAttributeAsInt (node, "lport", 11000);
			listenerAddress = XmlHelper.GetAttribute (node, "laddress", "");
			// A missing start time reads as file time 0, the file-time epoch shown in local time.
			startTime = DateTime.FromFileTime (XmlHelper.GetAttributeAsLong (node, "starttime", 0L));
			licenseName = XmlHelper.GetAttribute (node, "lname");
			licenseDisplayName = XmlHelper.GetAttribute (node, "ldname");
			licenseSerial = XmlHelper.GetAttribute (node, "lserial");
			// The instance name must be read before the id below, because the id's default is
			// computed from it.
			instanceName = XmlHelper.GetAttribute (node, "iname");
			clusterName = XmlHelper.GetAttribute (node, "cname");
			hardwareId = XmlHelper.GetAttribute (node, "hid");
			masterUrl = XmlHelper.GetAttribute (node, "murl");
			// Without an "iid" attribute, the id is recomputed from the name just read, matching
			// what the first constructor would derive.
			instanceId = XmlHelper.GetAttributeAsLong (node, "iid", (long) Crc32.GetStringCRC32 (instanceName, Encoding.UTF8));

			// The list is replaced rather than appended to, so reading into an existing instance
			// drops its old cultures.
			cultures = new List<CultureDefinition> ();
			foreach (XmlNode n in node.SelectNodes ("cultures/" + CultureDefinition.XMLNODENAME))
				cultures.Add (new CultureDefinition (n));
			return true;
		}
		public override string ToString ()
		{
			return string.Format ("{0}@{1}_{2}", instanceName, clusterName, version, build);
		}

		public object Clone ()
		{
			// A nonzero id is carried over unchanged. The culture list is copied again while its
			// elements stay shared.
			return new SystemInstance (clusterName, instanceName, instanceId, signature, version, versionName, build, listenerPort, listenerAddress, heartbeat, startTime, licenseName, licenseDisplayName, licenseSerial, hardwareId, masterUrl, cultures);
		}
		private long instanceId;
		private int heartbeat;
		private int listenerPort;
		private string licenseName;
		private string licenseDisplayName;
		private string licenseSerial;
		private string hardwareId;
		private string masterUrl;
		private DateTime startTime;
		/// <summary>
		/// The string fields given "" here read as empty rather than null if never assigned. The
		/// license, hardware and URL fields start as null.
		/// </summary>
		private string instanceName = "";
		private string clusterName = "";
		private string signature = "";
		private string version = "";
		private string versionName = "";
		private string listenerAddress = "";
		private string build = "";
		private List<CultureDefinition> cultures;
	}
}
