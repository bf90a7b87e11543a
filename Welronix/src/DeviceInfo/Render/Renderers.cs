namespace Welronix.DeviceInfo.Render
{
	/// <summary>
	/// Wifi operating mode, stored as a number in the wifi "mode" leaf.
	/// </summary>
	public enum WifiMode
	{
		unknown = 0,
		infrastructure = 1,
		adhoc = 2,
		automatic = 4
	}

	// Each renderer is the part of a device info section its render callback fills in.

	public interface ApplicationsRenderer { }
	public interface BatteryRenderer { }
	public interface CallRenderer { }
	public interface CellularRenderer { }
	public interface CertificatesRenderer { }
	public interface LocationRenderer { }
	public interface MemoryRenderer { }

	public interface WifiRenderer
	{
		WifiMode Mode { set; }
		WifiAuthentication Authentication { set; }
		WifiEncryption Encryption { set; }
		string Ssid { set; }
	}

	public interface TimeRenderer
	{
		long LocalTime { set; }
		int Bias { set; }
		bool DayLightSaving { set; }
	}

	public interface SecurityRenderer
	{
		bool Rooted { set; }
		bool SideLoadingApps { set; }
		bool DeviceAdmin { set; }
		bool EncryptionEnabled { set; }
		DeviceEncryption Encryption { set; }
		int PasscodeMinLength { set; }
		PasscodeStatus PasscodeStatus { set; }
		void ModifyPasscodeStatus(PasscodeStatus passcodeStatus);
	}

	public interface SystemRenderer
	{
		string OsClass { set; }
		string OsPlatform { set; }
		string OsVersion { set; }
		string OsLanguage { set; }
		string OsBasebandVersion { set; }
		string ProductModel { set; }
		string ProductManufacturer { set; }
		string ProductSerialNo { set; }
		string ProductDisplayName { set; }
		string EnterpriseId { set; }
		string ProcessorName { set; }
		string ProcessorType { set; }
		string ProcessorFamily { set; }
		long MemoryRamSize { set; }
		long MemoryRomSize { set; }
		int MemoryPageSize { set; }
		int ScreenWidth { set; }
		int ScreenHeight { set; }
		int ScreenBpp { set; }
	}

	public interface RestrictionsRenderer
	{
		bool Assistant { set; }
		bool Camera { set; }
		bool YouTube { set; }
		bool Browser { set; }
		bool BrowserPopups { set; }
		bool BrowserCookies { set; }
		bool BrowserJavaScript { set; }
		bool SimplePIN { set; }
		bool AppInstallation { set; }
		bool CloudBackup { set; }
		bool CloudSync { set; }
		bool EncryptedBackup { set; }
		bool ExplicitContent { set; }
		bool RoamingBackgroundData { set; }
		bool InAppPurchase { set; }
		bool Screenshot { set; }
		bool VoiceDialing { set; }
		bool AppStore { set; }
		bool UntrustedCerts { set; }
		bool VideoConference { set; }
		bool StorageCard { set; }
	}

	public interface ProfilesRenderer
	{
		void AddProfile(DeviceProfile deviceProfile);
	}

	public interface StorageRenderer
	{
		void AddMemoryCard(string path, MemoryCardAttributes attributes, long free, long total);
	}

	public interface WelronixRenderer
	{
		void AddEnginePlugin(string id, string version, string name, string description, string filename, bool started, WelronixPluginType pluginType);
		string Deployments { set; }
		string EngineControlVersion { set; }
		string EnginePath { set; }
		string EngineVersion { set; }
		string Settings { set; }
		DeviceSupport Supports { get; set; }
	}

	/// <summary>
	/// The sections of a rendered tree (DeviceInfoTree.OnRenderFullTree); a section that was not
	/// built is null.
	/// </summary>
	public interface FullTreeRenderer
	{
		ApplicationsRenderer Applications { get; }
		BatteryRenderer Battery { get; }
		CallRenderer Calls { get; }
		CellularRenderer Cellular { get; }
		WifiRenderer Wifi { get; }
		CertificatesRenderer Certificates { get; }
		ProfilesRenderer Profiles { get; }
		RestrictionsRenderer Restrictions { get; }
		LocationRenderer Location { get; }
		MemoryRenderer Memory { get; }
		WelronixRenderer Welronix { get; }
		SecurityRenderer Security { get; }
		StorageRenderer Storage { get; }
		SystemRenderer System { get; }
		TimeRenderer Time { get; }
	}
}
