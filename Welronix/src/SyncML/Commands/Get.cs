/*
 * Builds SyncML Get commands that ask a device for the values at one or more node URIs. Each
 * factory appends one target-only item per URI, so the Get serialises as its CmdID followed by
 * those items inside a Get element.
 */
#region Using Directives

using System.Xml;
using Welronix.SyncML.Elements;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338288.aspx
    /// </summary>
	public class Get : SyncMLCommand
	{
        #region Constructors

        public Get()
        {
            // required for SyncML object reflection
        }

        public static Get SingleItem(string locUri)
        {
            Get get = new Get();
            get.AppendItem(locUri);
            return get;
        }

        public static Get DevDetail()
        {
            // Requests fifteen DevDetail nodes, one item each, in the order listed.
            Get get = new Get();
            get.AppendItem("./DevDetail/DevTyp");
            get.AppendItem("./DevDetail/OEM");
            get.AppendItem("./DevDetail/FwV");
            get.AppendItem("./DevDetail/SwV");
            get.AppendItem("./DevDetail/HwV");
            get.AppendItem("./DevDetail/Ext/WLANMACAddress");
            get.AppendItem("./DevDetail/Ext/Microsoft/MobileID");
            get.AppendItem("./DevDetail/Ext/Microsoft/LocalTime");
            get.AppendItem("./DevDetail/Ext/Microsoft/OSPlatform");
            get.AppendItem("./DevDetail/Ext/Microsoft/ProcessorType");
            get.AppendItem("./DevDetail/Ext/Microsoft/RadioSwV");
            get.AppendItem("./DevDetail/Ext/Microsoft/Resolution");
            get.AppendItem("./DevDetail/Ext/Microsoft/CommercializationOperator"); // WP8
            get.AppendItem("./DevDetail/Ext/Microsoft/ProcessorArchitecture"); // WP8
            get.AppendItem("./DevDetail/Ext/Microsoft/DeviceName"); // WP10
            return get;
        }

        public static Get DevInfo()
        {
            // Requests five DevInfo nodes, one item each.
            Get get = new Get();
            get.AppendItem("./DevInfo/DevId");
            get.AppendItem("./DevInfo/Man");
            get.AppendItem("./DevInfo/Mod");
            get.AppendItem("./DevInfo/DmV");
            get.AppendItem("./DevInfo/Lang");
            return get;
        }

        /// <summary>
        /// Returns a Get with no items, which serialises with just its CmdID.
        /// </summary>
        public static Get Test()
        {
            Get get = new Get();
            return get;
        }
        
        public static Get DMClient()
        {
            Get get = new Get();
            // SyncMLServer.Name is placed into the provider path, so each URI is the DMClient
            // provider prefix, that name, a slash and the leaf; eight items in all.
            string uri = "./Vendor/MSFT/DMClient/Provider/" + SyncMLServer.Name + "/";
            get.AppendItem(uri + "ExchangeID");
            get.AppendItem(uri + "EntDeviceName");
            get.AppendItem(uri + "EntDMID");
            get.AppendItem(uri + "SignedEntDMID");
            get.AppendItem(uri + "CertRenewTimeStamp");
            get.AppendItem(uri + "SignedCertRenewTimeStamp");
            get.AppendItem(uri + "PublisherDeviceID");
            get.AppendItem(uri + "ManagementServiceAddress");
            return get;
        }

        /// <summary>
        /// Gives the same result as SingleItem: one item for the given URI.
        /// </summary>
        public static Get CertificateThumbnails(string locUri)
        {
            Get get = new Get();
            get.AppendItem(locUri);
            return get;
        }

        public static Get CertificateDetails(string locUriBase, string thumbnail, bool includeCertificate)
        {
            Get get = new Get();
            // Joins base and thumbnail with a slash: base "X" and thumbnail "T" give
            // "X/T/IssuedBy" and so on; includeCertificate adds "X/T/EncodedCertificate" as the
            // first item, making five items instead of four.
            locUriBase = locUriBase + "/" + thumbnail;
            if (includeCertificate)
                get.AppendItem(locUriBase + "/EncodedCertificate");
            get.AppendItem(locUriBase + "/IssuedBy");
            get.AppendItem(locUriBase + "/IssuedTo");
            get.AppendItem(locUriBase + "/ValidFrom");
            get.AppendItem(locUriBase + "/ValidTo");
            return get;
        }

        public static Get DeviceLock()
        {
            Get get = new Get();
            // Nine items follow, each this DeviceValue prefix plus a policy name.
            string uri = "Vendor/MSFT/DeviceLock/DeviceValue/";
            get.AppendItem(uri + "DevicePasswordEnabled");
            get.AppendItem(uri + "AllowSimpleDevicePassword");
            get.AppendItem(uri + "MinDevicePasswordLength");
            get.AppendItem(uri + "AlphanumericDevicePasswordRequired");
            get.AppendItem(uri + "DevicePasswordExpiration");
            get.AppendItem(uri + "DevicePasswordHistory");
            get.AppendItem(uri + "MaxDevicePasswordFailedAttempts");
            get.AppendItem(uri + "MaxInactivityTimeDeviceLock");
            get.AppendItem(uri + "MinDevicePasswordComplexCharacters");
            return get;
        }

        public static Get DeviceEncryption()
        {
            Get get = new Get();
            get.AppendItem("./Vendor/MSFT/Registry/HKLM/Software/Microsoft/DeviceEncryption/Enabled");
            return get;
        }

        public static Get Storage()
        {
            Get get = new Get();
            get.AppendItem("./Vendor/MSFT/Storage/Disable");
            return get;
        }
        
        #endregion

        #region Public Override Members

        public override string Name { get { return "Get"; } }

		public override SyncMLObject FromXml(XmlNode xmlNode)
        {
			// Only CmdID and Item children are read, through the base.
			return base.FromXml(xmlNode);
		}

		public override XmlNode ToXml(XmlNode xmlParent)
        {
			string xmlns = SyncMLMapper.NameSpace;
			// The base's CmdID and items go inside this Get element, which is returned.
			XmlNode xmlGet = AppendElement(xmlParent, xmlns, this.Name);
			return base.ToXml(xmlGet);
		}

        #endregion
	}
}
