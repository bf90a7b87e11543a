using System;

namespace Welronix.DeviceInfo
{
	/// <summary>
	/// Flag sets passed as the flags of a DeviceInfoNode.
	/// </summary>
	public static class FieldAttributes
	{
		/// <summary>
		/// A plain group: not rendered by itself.
		/// </summary>
		public const int None = DeviceInfoNode.DIN_FLAG_NONE;
	}

	/// <summary>
	/// How long a node's data stays valid. Bits above the DIN_FLAG_* ones; MaybeLess nodes are
	/// also rendered.
	/// </summary>
	public static class esDeviceInfoFlags
	{
		public const int Ephemeral_Less = 0x40;
		public const int Ephemeral_MaybeLess = 0x80 | DeviceInfoNode.DIN_FLAG_RENDERABLE;
	}

	/// <summary>
	/// Management channels a device supports (stored as a number in the engine "supports" leaf).
	/// </summary>
	[Flags]
	public enum DeviceSupport
	{
		Unknown = 0x00000000,
		iOSMDM = 0x00000001,
		iOSClient = 0x00000002,
		AndroidStock = 0x00000004,
		AndroidSamsungAES = 0x00000008,
		AndroidProfileOwner = 0x00000010,
		AndroidDeviceOwner = 0x00000020,
		AndroidLG = 0x00000040,
		Symbian = 0x00000080,
		OMA = 0x00000100,
		SyncML = 0x00000200,
		Blackberry = 0x00000400,
		Exchange = 0x00000800,
		WindowsCE = 0x00001000,
		WindowsPhone7 = 0x00002000,
		WindowsPhone8 = 0x00004000,
		Windows8 = 0x00008000,
		MacOSXMDM = 0x00010000,
		ElevatedManagement = 0x00020000,
		AndroidSonyXP = 0x00040000
	}

	public enum WelronixPluginType
	{
		unknown = 0,
		built_in = 1,
		dynamic = 2
	}

	public enum WifiEncryption
	{
		unknown = 0,
		wep = 1,
		tkip = 2,
		aes = 4
	}

	public enum WifiAuthentication
	{
		unknown = 0,
		open = 1,
		shared = 2,
		wpa = 4,
		wpa_psk = 8,
		wpa2 = 16,
		wpa2_psk = 32
	}

	[Flags]
	public enum MemoryCardAttributes
	{
		none = 0,
		removable = 1,
		system = 2,
		boot = 4,
		read_only = 8,
		hidden = 16
	}

	/// <summary>
	/// Rich profiles also carry description, version, ids and their configurations.
	/// </summary>
	[Flags]
	public enum ProfileAttributes
	{
		None = 0,
		Rich = 1
	}

	/// <summary>
	/// Passcode state as flags; several sources may each add theirs.
	/// </summary>
	[Flags]
	public enum PasscodeStatus
	{
		NONE = 0,
		Unknown = 0x01,
		PasscodePresent = 0x02,
		PasscodePresentComplaint = 0x04,
		EnforcedDevicePasscodePresentComplaint = 0x08
	}

	public enum DeviceEncryption
	{
		NONE = 0
	}

	[Flags]
	public enum ApplicationAttributes
	{
		None = 0,
		Hidden = 0x01,
		AppleRestricted = 0x02
	}
}
