/*
 * Wifi section of the device info tree, built as a network node named wifi. Build creates the
 * first shared network leaf and the four wifi leaves, then adds optional sub-sections when the
 * query allows them. The write-only properties store values into those leaves by name. Render
 * passes the node to OnRenderWifi.
 */
using Welronix.DeviceInfo.Render;
using System;

namespace Welronix.DeviceInfo
{
	/// <summary>
	/// Implements wifi-specific device information.
	/// </summary>
	public class DeviceInfoWifi : DeviceInfoNetwork, WifiRenderer
	{
		#region	Wifi Event Declarations
		public delegate void RenderWifi(WifiRenderer renderer);
		protected internal RenderWifi OnRenderWifi { get; set; }
		#endregion

		public DeviceInfoWifi() : base(NodeName)
		{
		}

		//	Access to public properties
		public static string NodeName		{ get { return "wifi"; } }

		public Render.WifiMode Mode
		{
			// Enum values are stored as their numeric value widened to long; Authentication below
			// goes into the leaf named security.
			set { SetLeafValue(wifiLeafNames[LEAF_WIFI_MODE], (long)value); }
		}

		public WifiAuthentication Authentication
		{
			set { SetLeafValue(wifiLeafNames[LEAF_WIFI_SECURITY], (long)value); }
		}

		public WifiEncryption Encryption
		{
			set { SetLeafValue(wifiLeafNames[LEAF_WIFI_ENCRYPTION], (long)value); }
		}

		public string Ssid
		{
			set { SetLeafValue(wifiLeafNames[LEAF_WIFI_SSID], value); }
		}

		/// <summary>
		/// Indexes into wifiLeafNames; their order must match the array.
		/// </summary>
		public const int LEAF_WIFI_SSID	= 0;
		public const int LEAF_WIFI_MODE	= (LEAF_WIFI_SSID + 1);
		public const int LEAF_WIFI_SECURITY	= (LEAF_WIFI_MODE + 1);
		public const int LEAF_WIFI_ENCRYPTION	= (LEAF_WIFI_SECURITY + 1);

		private string[] wifiLeafNames = { "ssid", "mode", "security", "encryption" };

		public override bool Build(string rootNode)
		{
			// The stripped path is used only for the optional sub-sections; the leaves are built
			// against the full rootNode.
			string nodePath = StripRootNodeFromPath(rootNode);

			BuildDeviceInfoLeaf(rootNode, netLeafNames[0]);
			BuildDeviceInfoLeaf(rootNode, wifiLeafNames[LEAF_WIFI_SSID]);
			BuildDeviceInfoLeaf(rootNode, wifiLeafNames[LEAF_WIFI_MODE]);
			BuildDeviceInfoLeaf(rootNode, wifiLeafNames[LEAF_WIFI_SECURITY]);
			BuildDeviceInfoLeaf(rootNode, wifiLeafNames[LEAF_WIFI_ENCRYPTION]);

			if (QueryIncludeNode(rootNode, nodeNames[0]))
				BuildAdapterInfo(nodePath);

			if (QueryIncludeNode(rootNode, nodeNames[3]))
				BuildSignalStrengthInfo(nodePath);

			if (QueryIncludeNode(rootNode, nodeNames[4]))
				BuildDataInfo(nodePath);

			return true;
		}

		public override bool Render()
		{
			if (OnRenderWifi != null)
				OnRenderWifi(this);

			return true;
		}

		public int DbmToPercent(int dBm, int min, int max)
		{
			double dataBase = (double)dBm;
			double dataTop = (double)max;

			// Dividing by -3 before squaring cancels out, giving ((dBm - min) / (max - min))^2 *
			// 100. Example: -70, -100, -50 gives 30 and 50, then 100 and about 277.8, ratio 0.36,
			// result 36.
			dataBase -= min;
			dataTop -= min;

			dataBase = System.Math.Pow((dataBase / (-3)), 2);
			dataTop = System.Math.Pow((dataTop / (-3)), 2);

			// get ratio of base to top
			dataBase = (double)(dataBase / dataTop);
			dataBase *= 100.0;

			// Limit range from 0 - 100
			if (dataBase > 100)
				dataBase = 100;
			else if (dataBase < 0)
				dataBase = 0;

			return (int)dataBase;
		}

	}
}
