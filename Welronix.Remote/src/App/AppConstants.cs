/*
 * Enumerations that describe an app: where it came from, which store it came from, the CPU
 * architectures and platforms it targets, and its store license kind.
 */
namespace Welronix.Remote.App
{
    public enum AppOrigin
    {
        None = 0,
        Store = 1,
        SideLoaded = 2,

        Other = 3
    }

    public enum StoreOrigin
    {
        None = 0,

        AppStore = 1,
        WindowsStore = 2,
        GooglePlay = 3,

        Other = 4
    }
        
    /// <summary>
    /// Architectures are bit flags, so one app can list several, e.g. x86 | x64 = 6.
    /// </summary>
    [System.Flags]
    public enum AppArchitecture
    {
        None = 0,
        Neutral = 1,
        x86 = 2,
        x64 = 4,
        Arm = 8,

        Other = 0x800000
    }

    [System.Flags]
    public enum AppPlatform
    {
        None = 0,

        iOSiPhone = 1,
        iOSiPad = 2,
        iOSiPod = 4,
        /// <summary>
        /// iOSNeutral is the union of the three iOS device bits: 1 | 2 | 4 = 7.
        /// </summary>
        iOSNeutral = iOSiPhone | iOSiPad | iOSiPod,

        MacOS = 8,
        
        Android = 16,

        WinMobile = 32,
        WinDesktop = 64,
        WinUniversal = 128,
        /// <summary>
        /// WinNeutral is the union of the three Windows bits: 32 | 64 | 128 = 224.
        /// </summary>
        WinNeutral = WinMobile | WinDesktop | WinUniversal,

        Other = 0x800000
    }

    [System.Flags]
    public enum StoreLicenseKind
    {
        None = 0,

        Required = 1,
        Free = 2
    }
}
