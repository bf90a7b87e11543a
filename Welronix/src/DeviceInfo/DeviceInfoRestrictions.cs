/*
 * Builds the "restrictions" section of the device info tree as a fixed set of boolean leaves.
 * Build creates one leaf per name in restrLeafNames, filtered by the requested node name. Render
 * then calls the OnRenderRestrictions delegate with this node as the RestrictionsRenderer. The
 * callback sets values through the write-only properties, each storing "true" or "false" in the
 * matching leaf.
 */
using System;
using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
	/************************************************************************/
	/* Welronix.DeviceInfo.DeviceInfoRestrictions                            */
	/*                                                                      */
	/* <restrictions>                                                       */
	/*   <allowcamera>VALUE</allowcamera>                                   */
	/*   ...                                                                */
	/* </restrictions>                                                      */
	/************************************************************************/
	/// <summary>
	/// Restrictions node
	/// </summary>
	public class DeviceInfoRestrictions : DeviceInfoNode, RestrictionsRenderer
	{
		//
		// Delegate
		//
		public delegate void RenderRestrictions(RestrictionsRenderer renderer);

		//
		// Set and get RenderRestrictions method pointer
		//
		protected internal RenderRestrictions OnRenderRestrictions { get; set; }

		//
		// Restriction
		//
		public string[] restrLeafNames = { 
												@"assistant", @"camera", @"youtube", @"browser", @"browserpopups", @"browsercookies", @"browserjavascript", 
												@"simplepin", @"appinstallation", @"cloudbackup", @"cloudsync", @"encryptedbackup", @"explicitcontent", 
												@"roamingbackgrounddata", @"inapppurchase", @"screenshot", @"voicedialing", @"appstore", @"untrustedcerts",
												@"videoconference", @"storagecard"
										   };

		/// <summary>
		/// Index constants into restrLeafNames that count 0 through 20 in the array's order, so
		/// inserting or reordering a name means shifting every constant after it. The array is a
		/// public instance field, so each node holds its own writable copy.
		/// </summary>
		public const int LEAF_RESTR_ASSISTANT				= 0;
		public const int LEAF_RESTR_CAMERA					= LEAF_RESTR_ASSISTANT + 1;
		public const int LEAF_RESTR_YOUTUBE					= LEAF_RESTR_CAMERA + 1;
		public const int LEAF_RESTR_BROWSER					= LEAF_RESTR_YOUTUBE + 1;
		public const int LEAF_RESTR_BROWSERPOPUPS			= LEAF_RESTR_BROWSER + 1;
		public const int LEAF_RESTR_BROWSERCOOKIES			= LEAF_RESTR_BROWSERPOPUPS + 1;
		public const int LEAF_RESTR_BROWSERJAVASCRIPT		= LEAF_RESTR_BROWSERCOOKIES + 1;
		public const int LEAF_RESTR_SIMPLEPIN				= LEAF_RESTR_BROWSERJAVASCRIPT + 1;
		public const int LEAF_RESTR_APPINSTALLATION			= LEAF_RESTR_SIMPLEPIN + 1;
		public const int LEAF_RESTR_CLOUDBACKUP				= LEAF_RESTR_APPINSTALLATION + 1;
		public const int LEAF_RESTR_CLOUDSYNC				= LEAF_RESTR_CLOUDBACKUP + 1;
		public const int LEAF_RESTR_ENCRYPTEDBACKUP			= LEAF_RESTR_CLOUDSYNC + 1;
		public const int LEAF_RESTR_EXPLICITCONTENT			= LEAF_RESTR_ENCRYPTEDBACKUP + 1;
		public const int LEAF_RESTR_ROAMINGBACKGROUNDDATA	= LEAF_RESTR_EXPLICITCONTENT + 1;
		public const int LEAF_RESTR_INAPPPURCHASE			= LEAF_RESTR_ROAMINGBACKGROUNDDATA + 1;
		public const int LEAF_RESTR_SCREENSHOT				= LEAF_RESTR_INAPPPURCHASE + 1;
		public const int LEAF_RESTR_VOICEDIALING			= LEAF_RESTR_SCREENSHOT + 1;
		public const int LEAF_RESTR_APPSTORE				= LEAF_RESTR_VOICEDIALING + 1;
		public const int LEAF_RESTR_UNTRUSTEDCERTS			= LEAF_RESTR_APPSTORE + 1;
		public const int LEAF_RESTR_VIDEOCONFERENCE			= LEAF_RESTR_UNTRUSTEDCERTS + 1;
		public const int LEAF_RESTR_STORAGECARD				= LEAF_RESTR_VIDEOCONFERENCE + 1;

		/// <summary>
		/// Created with only the renderable flag, so it is neither a log entry nor a template, and
		/// its parent's Render renders it on every pass.
		/// </summary>
		public DeviceInfoRestrictions() : base(NodeName, DIN_FLAG_RENDERABLE)
		{ 
		}
		
		//
		// Construction
		//		
		public static string NodeName{get{return "restrictions";}}

		/// <summary>
		/// Each leaf is created only when rootNode is empty or begins with that leaf's name,
		/// ignoring case, and only if it is not already present; requesting "browserpopups" creates
		/// both "browser" and "browserpopups". Leaves created here have no value until Render sets
		/// one. Returns true even when nothing is created.
		/// </summary>
		public override bool Build(string rootNode)
		{
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_ASSISTANT]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_CAMERA]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_YOUTUBE]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_BROWSER]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_BROWSERPOPUPS]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_BROWSERCOOKIES]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_BROWSERJAVASCRIPT]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_SIMPLEPIN]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_APPINSTALLATION]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_CLOUDBACKUP]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_CLOUDSYNC]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_ENCRYPTEDBACKUP]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_EXPLICITCONTENT]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_ROAMINGBACKGROUNDDATA]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_INAPPPURCHASE]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_SCREENSHOT]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_VOICEDIALING]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_APPSTORE]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_UNTRUSTEDCERTS]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_VIDEOCONFERENCE]);
			BuildDeviceInfoLeaf(rootNode, restrLeafNames[LEAF_RESTR_STORAGECARD]);

			return true;
		}

		public override bool Render()
		{
			// Unlike the profiles section, existing leaves are kept and only overwritten by the
			// callback; true is returned whether or not a delegate is set.
			if (OnRenderRestrictions != null) OnRenderRestrictions(this); return true;
		}


		// RestrictionsRenderer implementation

		public bool Assistant { set { SetLeafValue(restrLeafNames[LEAF_RESTR_ASSISTANT], value); } }
		/// <summary>
		/// Each setter, the Assistant setter included, writes through a find-only leaf lookup and
		/// ignores the result. Setting a restriction whose leaf Build skipped therefore changes
		/// nothing and reports nothing.
		/// </summary>
		public bool Camera { set { SetLeafValue(restrLeafNames[LEAF_RESTR_CAMERA], value); } }
		public bool YouTube { set { SetLeafValue(restrLeafNames[LEAF_RESTR_YOUTUBE], value); } }
		public bool Browser { set { SetLeafValue(restrLeafNames[LEAF_RESTR_BROWSER], value); } }
		public bool BrowserPopups { set { SetLeafValue(restrLeafNames[LEAF_RESTR_BROWSERPOPUPS], value); } }
		public bool BrowserCookies { set { SetLeafValue(restrLeafNames[LEAF_RESTR_BROWSERCOOKIES], value); } }
		public bool BrowserJavaScript { set { SetLeafValue(restrLeafNames[LEAF_RESTR_BROWSERJAVASCRIPT], value); } }
		public bool SimplePIN { set { SetLeafValue(restrLeafNames[LEAF_RESTR_SIMPLEPIN], value); } }
		public bool AppInstallation { set { SetLeafValue(restrLeafNames[LEAF_RESTR_APPINSTALLATION], value); } }
		public bool CloudBackup { set { SetLeafValue(restrLeafNames[LEAF_RESTR_CLOUDBACKUP], value); } }
		public bool CloudSync { set { SetLeafValue(restrLeafNames[LEAF_RESTR_CLOUDSYNC], value); } }
		public bool EncryptedBackup { set { SetLeafValue(restrLeafNames[LEAF_RESTR_ENCRYPTEDBACKUP], value); } }
		public bool ExplicitContent { set { SetLeafValue(restrLeafNames[LEAF_RESTR_EXPLICITCONTENT], value); } }
		public bool RoamingBackgroundData { set { SetLeafValue(restrLeafNames[LEAF_RESTR_ROAMINGBACKGROUNDDATA], value); } }
		public bool InAppPurchase { set { SetLeafValue(restrLeafNames[LEAF_RESTR_INAPPPURCHASE], value); } }
		public bool Screenshot { set { SetLeafValue(restrLeafNames[LEAF_RESTR_SCREENSHOT], value); } }
		public bool VoiceDialing { set { SetLeafValue(restrLeafNames[LEAF_RESTR_VOICEDIALING], value); } }
		public bool AppStore { set { SetLeafValue(restrLeafNames[LEAF_RESTR_APPSTORE], value); } }
		public bool UntrustedCerts { set { SetLeafValue(restrLeafNames[LEAF_RESTR_UNTRUSTEDCERTS], value); } }
		public bool VideoConference { set { SetLeafValue(restrLeafNames[LEAF_RESTR_VIDEOCONFERENCE], value); } }
		public bool StorageCard { set { SetLeafValue(restrLeafNames[LEAF_RESTR_STORAGECARD], value); } }
	}
}
