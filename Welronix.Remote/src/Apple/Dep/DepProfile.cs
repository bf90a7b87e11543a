/*
 * Holds an enrollment profile definition and converts it to and from the JSON form the DEP profile
 * commands use. Absent JSON fields keep the defaults set by the parameterless constructor: empty
 * strings, false flags, no skipped setup items, and empty certificate and device collections.
 * Skipped setup items are kept as a flags enum mapped to and from their string names, certificates
 * travel as Base64 data, and devices are a list of serial numbers. For XML storage the whole
 * profile is written as JSON text inside one element, then read back by parsing that text into a
 * new profile and copying its values.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using Welronix.Xml;

namespace Welronix.Remote.Apple.Dep
{
	public class DepProfile : IXmlReadWrite
	{
		/// <summary>
		/// Serial numbers to send with the profile. The list is private and exposed only as a copy
		/// through Devices, so callers add serials through AddDevice.
		/// </summary>
		private List<String> devices;

		public string				ProfileName					{ get; set; }
		public string				Url							{ get; set; }
		public bool					AllowPairing				{ get; set; }
		public bool					IsSupervised				{ get; set; }
		public bool					IsMandatory					{ get; set; }
		public bool					IsMDMRemovable				{ get; set; }
		public bool					IsMultiUser					{ get; set; }
		public bool					AwaitDeviceConfigured		{ get; set; }
		public string				SupportPhoneNumber			{ get; set; }
		public string				SupportEmailAddress			{ get; set; }
		public string				OrganizationMagic			{ get; set; }
		/// <summary>
		/// The setter is private. The UUID is filled only by the JSON constructor or XmlRead, and
		/// ToJson leaves it out when it is empty.
		/// </summary>
		public string				ProfileUuid					{ get; private set; }
		public X509Certificate2Collection AnchorCertificates		{ get; private set; }
		public X509Certificate2Collection SupervisingHostCertificates { get; private set; }
		public DepSetupItems		SkipSetupItems				{ get; set; }
		public string				Department					{ get; set; }

		/// <summary>
		/// Strings start empty rather than null, so ToJson writes empty strings for text fields
		/// that were never set.
		/// </summary>
		public DepProfile()
		{
			AnchorCertificates					= new X509Certificate2Collection();
			SupervisingHostCertificates			= new X509Certificate2Collection();
			SkipSetupItems						= DepSetupItems.None;

			devices								= new List<String>();

			ProfileName							= "";
			Url									= "";
			SupportPhoneNumber					= "";
			SupportEmailAddress					= "";
			OrganizationMagic					= "";
			Department							= "";
		}

		/// <summary>
		/// JObject.Parse throws when the text is not a valid JSON object.
		/// </summary>
		public DepProfile( string json ) : this( JObject.Parse( json ) )
		{
		}


		/// <summary>
		/// Chains to the parameterless constructor first, so the collections exist before
		/// certificates and devices are added.
		/// </summary>
		public DepProfile( JObject jsonObject ) : this()
		{
			JToken jsToken;
			if ( ( jsToken = jsonObject["profile_name"] ) != null )
				ProfileName = (string)jsToken;
			if ( ( jsToken = jsonObject["profile_uuid"] ) != null )
				ProfileUuid = (string)jsToken;
			if ( ( jsToken = jsonObject["url"] ) != null )
				Url = (string)jsToken;
			if ( ( jsToken = jsonObject["allow_pairing"] ) != null )
				AllowPairing = (bool)jsToken;
			if ( ( jsToken = jsonObject["is_supervised"] ) != null )
				IsSupervised = (bool)jsToken;
			if ( ( jsToken = jsonObject["is_mandatory"] ) != null )
				IsMandatory = (bool)jsToken;
			if ( ( jsToken = jsonObject["is_mdm_removable"] ) != null )
				IsMDMRemovable = (bool)jsToken;
			if ( ( jsToken = jsonObject["is_multi_user"] ) != null )
				IsMultiUser = (bool)jsToken;
			if ( ( jsToken = jsonObject["await_device_configured"] ) != null )
				AwaitDeviceConfigured = (bool)jsToken;
			if ( ( jsToken = jsonObject["support_phone_number"] ) != null )
				SupportPhoneNumber = (string)jsToken;
			if ( ( jsToken = jsonObject["support_email_address"] ) != null )
				SupportEmailAddress = (string)jsToken;
			if ( ( jsToken = jsonObject["org_magic"] ) != null )
				OrganizationMagic = (string)jsToken;
			if ( ( jsToken = jsonObject["department"] ) != null )
				Department = (string)jsToken;
			// Each recognised name ORs its flag into SkipSetupItems and unknown names are ignored.
			// For example, ["Siri", "TOS"] gives Siri | TermsAndConditions.
			if ( ( ( jsToken = jsonObject["skip_setup_items"] ) != null ) && ( jsToken is JArray ) )
			{
				foreach ( JToken jsSkipItem in (JArray)jsToken )
				{
					switch ( (string)jsSkipItem )
					{
						case "Passcode"				: SkipSetupItems |= DepSetupItems.Passcode; break;
						case "Registration"			: SkipSetupItems |= DepSetupItems.Registration; break;
						case "Location"				: SkipSetupItems |= DepSetupItems.Location; break;
						case "Restore"				: SkipSetupItems |= DepSetupItems.Restore; break;
						case "AppleID"				: SkipSetupItems |= DepSetupItems.AppleId; break;
						case "TOS"					: SkipSetupItems |= DepSetupItems.TermsAndConditions; break;
						case "Biometric"			: SkipSetupItems |= DepSetupItems.Biometric; break;
						case "Payment"				: SkipSetupItems |= DepSetupItems.Payment; break;
						case "Zoom"					: SkipSetupItems |= DepSetupItems.Zoom; break;
						case "Siri"					: SkipSetupItems |= DepSetupItems.Siri; break;
						case "Diagnostics"			: SkipSetupItems |= DepSetupItems.Diagnostics; break;
						case "Android"				: SkipSetupItems |= DepSetupItems.Android; break;
						case "FileVault"			: SkipSetupItems |= DepSetupItems.FileVault; break;
						case "DisplayTone"			: SkipSetupItems |= DepSetupItems.DisplayTone; break;
						case "HomeButtonSensitivity": SkipSetupItems |= DepSetupItems.HomeButtonSensitivity; break;
					}
				}
			}
			if ( ( ( jsToken = jsonObject["anchor_certs"] ) != null ) && ( jsToken is JArray ) )
			{
				foreach ( JToken jsAChild in (JArray)jsToken )
				{
					string base64Cert = (string)jsAChild;
					// Each array entry is Base64 certificate data; a malformed entry throws from
					// Convert.FromBase64String and stops the whole parse.
					AnchorCertificates.Add( new X509Certificate2( Convert.FromBase64String( base64Cert ) ) );
				}
			}
			if ( ( ( jsToken = jsonObject["supervising_host_certs"] ) != null ) && ( jsToken is JArray ) )
			{
				foreach ( JToken jsSChild in (JArray)jsToken )
				{
					string base64Cert = (string)jsSChild;
					SupervisingHostCertificates.Add( new X509Certificate2( Convert.FromBase64String( base64Cert ) ) );
				}
			}
			// Each listed serial number is appended, duplicates included.
			if ( ( ( jsToken = jsonObject["devices"] ) != null ) && ( jsToken is JArray ) )
			{
				foreach ( JToken jsDevice in (JArray)jsToken )
				{
					string serialNumber = (string)jsDevice;
					AddDevice( serialNumber );
				}
			}
		}

		/// <summary>
		/// Returns a new array on each call, so changes to it do not reach the profile.
		/// </summary>
		public String[] Devices { get { return devices.ToArray(); } }
		public void AddDevice( DepDevice depDevice)
		{
			// Only the serial number is kept, not the device record.
			AddDevice( depDevice.SerialNumber );
		}
		public void AddDevice( string serialNumber )
		{
			// There is no duplicate or null check, so the same serial can be listed twice.
			devices.Add( serialNumber );
		}

		public string ToJson()
		{
			JObject jsonObject = new JObject();
			JArray jsDevices = new JArray();

			// The UUID is written only when known; every other scalar field is always written.
			if ( !String.IsNullOrEmpty( ProfileUuid ) )
				jsonObject.Add( "profile_uuid", ProfileUuid );
			jsonObject.Add( "profile_name", ProfileName );
			jsonObject.Add( "url", Url );
			jsonObject.Add( "allow_pairing", AllowPairing );
			jsonObject.Add( "is_supervised", IsSupervised );
			jsonObject.Add( "is_mandatory", IsMandatory );
			jsonObject.Add( "is_mdm_removable", IsMDMRemovable );
			jsonObject.Add( "is_multi_user", IsMultiUser );
			jsonObject.Add( "await_device_configured", AwaitDeviceConfigured );
			jsonObject.Add( "support_phone_number", SupportPhoneNumber );
			jsonObject.Add( "support_email_address", SupportEmailAddress );
			jsonObject.Add( "org_magic", OrganizationMagic );
			jsonObject.Add( "department", Department );
			// skip_setup_items is left out entirely when no flag is set. Otherwise each set flag
			// adds its server name in this fixed order, so Zoom | Passcode gives ["Passcode",
			// "Zoom"].
			if ( SkipSetupItems != DepSetupItems.None )
			{
				JArray jsSkipSetup = new JArray();
				if ( ( SkipSetupItems & DepSetupItems.Passcode ) > 0 )
					jsSkipSetup.Add( "Passcode" );
				if ( ( SkipSetupItems & DepSetupItems.Registration ) > 0 )
					jsSkipSetup.Add( "Registration" );
				if ( ( SkipSetupItems & DepSetupItems.Location ) > 0 )
					jsSkipSetup.Add( "Location" );
				if ( ( SkipSetupItems & DepSetupItems.Restore ) > 0 )
					jsSkipSetup.Add( "Restore" );
				if ( ( SkipSetupItems & DepSetupItems.AppleId ) > 0 )
					jsSkipSetup.Add( "AppleID" );
				if ( ( SkipSetupItems & DepSetupItems.TermsAndConditions ) > 0 )
					jsSkipSetup.Add( "TOS" );
				if ( ( SkipSetupItems & DepSetupItems.Biometric ) > 0 )
					jsSkipSetup.Add( "Biometric" );
				if ( ( SkipSetupItems & DepSetupItems.Payment ) > 0 )
					jsSkipSetup.Add( "Payment" );
				if ( ( SkipSetupItems & DepSetupItems.Zoom ) > 0 )
					jsSkipSetup.Add( "Zoom" );
				if ( ( SkipSetupItems & DepSetupItems.Siri ) > 0 )
					jsSkipSetup.Add( "Siri" );
				if ( ( SkipSetupItems & DepSetupItems.Diagnostics ) > 0 )
					jsSkipSetup.Add( "Diagnostics" );
				if ( ( SkipSetupItems & DepSetupItems.Android ) > 0 )
					jsSkipSetup.Add( "Android" );
				if ( ( SkipSetupItems & DepSetupItems.FileVault ) > 0 )
					jsSkipSetup.Add( "FileVault" );
				if ( ( SkipSetupItems & DepSetupItems.DisplayTone ) > 0 )
					jsSkipSetup.Add( "DisplayTone" );
				if ( ( SkipSetupItems & DepSetupItems.HomeButtonSensitivity ) > 0 )
					jsSkipSetup.Add( "HomeButtonSensitivity" );
				jsonObject.Add( "skip_setup_items", jsSkipSetup );
			}
			if ( AnchorCertificates.Count > 0 )
			{
				JArray jsAnchorCerts = new JArray();
				foreach ( X509Certificate2 aCert in AnchorCertificates )
					jsAnchorCerts.Add( Convert.ToBase64String( aCert.GetRawCertData() ) );
				jsonObject.Add( "anchor_certs", jsAnchorCerts );
			}
			if ( SupervisingHostCertificates.Count > 0 )
			{
				JArray jsSupervisingHostsCerts = new JArray();
				foreach ( X509Certificate2 aCert in SupervisingHostCertificates )
					jsSupervisingHostsCerts.Add( Convert.ToBase64String( aCert.GetRawCertData() ) );
				jsonObject.Add( "supervising_host_certs", jsSupervisingHostsCerts );
			}
			// Unlike the optional arrays, devices is always written, as an empty array when no
			// serials were added.
			foreach ( string serialNumber in devices )
				jsDevices.Add( serialNumber );
			jsonObject.Add( "devices", jsDevices );

			return jsonObject.ToString();
		}

		#region IXmlReadWrite implementation

		public const string XMLNODENAME = "depprofile";
		public string XmlNodeName { get { return XMLNODENAME; } }

		public XmlNode XmlWrite( XmlDocument doc, XmlWriteType wt )
		{
			XmlElement jxmlRoot = doc.CreateElement( XMLNODENAME );
			// The JSON goes into a single text node, which the XML writer escapes; XmlRead reads
			// it back through InnerText.
			jxmlRoot.AppendChild( doc.CreateTextNode( ToJson() ) ); 

			return jxmlRoot;
		}

		public bool XmlRead( XmlNode node )
		{
			// Returns false and changes nothing for any other element name.
			if ( node.Name.Equals( XMLNODENAME ) )
			{
				// Parsing into a temporary profile reuses the JSON constructor. Its values then
				// replace this profile's, including the certificate collections and the device
				// list, which are taken over by reference.
				DepProfile depProfile = new DepProfile( node.InnerText );

				ProfileName						= depProfile.ProfileName;
				Url								= depProfile.Url;
				AllowPairing					= depProfile.AllowPairing;
				IsSupervised					= depProfile.IsSupervised;
				IsMandatory						= depProfile.IsMandatory;
				IsMDMRemovable					= depProfile.IsMDMRemovable;
				IsMultiUser						= depProfile.IsMultiUser;
				AwaitDeviceConfigured			= depProfile.AwaitDeviceConfigured;
				SupportPhoneNumber				= depProfile.SupportPhoneNumber;
				SupportEmailAddress				= depProfile.SupportEmailAddress;
				OrganizationMagic				= depProfile.OrganizationMagic;
				// Copied here because the setter is private to this class, so only this method and
				// the JSON constructor set it.
				ProfileUuid						= depProfile.ProfileUuid;
				AnchorCertificates				= depProfile.AnchorCertificates;
				SupervisingHostCertificates		= depProfile.SupervisingHostCertificates;
				SkipSetupItems					= depProfile.SkipSetupItems;
				Department						= depProfile.Department;

				devices							= depProfile.devices;

				return true;
			}
			return false;
		}

		#endregion
	}
}
