using System;
using Welronix.Xml;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Statistics;
using Welronix.Remote.Messaging;
using Welronix.Remote.App;
using System.Linq;

namespace Welronix.Remote.Device
{
    public enum IdType
    {
        none = 0,
        /// <summary>
        /// Names are lower case; text parsing into these members must match that case.
        /// </summary>
        imei = 1,
        omei = 2,
        deviceid = 3,
        macaddress = 4,
        appid = 5,
        pin = 6,
        serial = 7
    }

    public enum BatteryACStatus
    {
        /// <summary>
        /// Values 1, 2, 4 are bit-spaced but the type is not a flags enum; no_battery is 4, not 3.
        /// </summary>
        unknown = 0,
        unplugged = 1,
        charging = 2,
        no_battery = 4
    }

    [FlagsAttribute]
    public enum CallAttribute
    {
        /// <summary>
        /// Attributes combine, e.g. an outgoing connected roaming call is 1|2|8 = 11.
        /// </summary>
        none = 0,
        outgoing = 1,
        connected = 2,
        ended = 4,
        roam = 8,
        video_call = 16
    }

    [FlagsAttribute]
    public enum DeviceAction
    {
        None = 0x00000000,
        Info = 0x00000001,
        Update = 0x00000002,
        Deployment = 0x00000004
    }

    [FlagsAttribute]
    public enum DeviceMDMProfileAttributes
    {
        None = 0x00000000,
        Managed  = 0x00000001,
        Encrypted = 0x00000002,
        RemovalPassword = 0x00000004,
        Removable = 0x00000008,
        Configuration = 0x00000010,
        Provisioning = 0x00000020
    }

    [FlagsAttribute]
    public enum DeviceUpdate
    {
        None = 0x00000000,
        Deploy = 0x00000001,       // For TM/Deploy updates
        System = 0x00000002,       // For System (device) info updates i.e take new picture
        Device = 0x00000004,       // For Device already registered updates (new registration info)
        Welronix = 0x00000008,      // For replica/sync updates
        Location = 0x00000010,      // For Gps/Cell updates
        /// <summary>
        /// Full is 2|4|8|16 = 30 and leaves out Deploy (1); a full update does not include
        /// deployment.
        /// </summary>
        Full = System | Device | Welronix | Location
    }
    
    /// <summary>
    /// Each status is a bit and a device may carry several at once; add and test bits with bitwise
    /// operations.
    /// </summary>
    [FlagsAttribute]
    public enum DeviceStatus
    {
        Unknown = 0x00000000,
        /// <summary>
        /// Reserved bit; keep it unset.
        /// </summary>
        NotUsed = 0x00000001,              // Reserved...do NOT use
        Created = 0x00000002,              // New device created but not connected!
        Normal = 0x00000004,               // Device is normal and has no pending actions
        Connected = 0x00000008,            // Device is online (client connected)
        Update = 0x00000010,               // Full device update from agent to server
        UpdateComponent = 0x00000020,      // Device component (mail, calllog...) update from server to client
        Locked = 0x00000040,               // Device have been locked by wrong PIN, require unblock
        Unregister = 0x00000080,           // Unregister the device from server on next connect.
        Simless = 0x00000100,              // Device can't have it's telephony info read because of lack of SIM card.
        Settings = 0x00000200,             // Set new settings (device name, sound...) on device.
        Sync = 0x00000400,                 // Set a new daily sync time.
        BlockSync = 0x00000800,            // Block requests for device sync time/mail sync.
        Pin = 0x00001000,                  // Reset pin on device from server.
        PreInstalled = 0x00002000,         // Pre installed with agent but not connected yet!
        Wipe = 0x00004000,                 // Wipe SIM instead of unregister.
        /// <summary>
        /// Bits 0x8000 and 0x10000 are skipped; a new status must use a bit not already taken here.
        /// </summary>
        Deploy = 0x00020000,                // Ready for deployment
        Rename = 0x00040000,                // Device rename
        Unlock = 0x00080000,                // Device unlock
        UpdateSync = 0x00100000,                // Device sync
        NeedPin = 0x00200000,               // System Password incorrect, entering pin required
        NeedCredentials = 0x00400000,               // Settings password incorrect, entering credential required
        AllowSync = 0x00800000,             // Flag used to instruct mail clients they are allowed to sync mail
        Checkout = 0x01000000,              // Prepare device for check out
        UpdatePending = 0x02000000,          //  EAS update queued
        /// <summary>
        /// Setting this bit makes the next update send allow-access as false.
        /// </summary>
        SyncQuarantined = 0x04000000,        //It device is quarantined and will result in allow-access flag sync being set to false in the next update
        AutoRemoved = 0x08000000             //Device was auto removed
    }

    [FlagsAttribute]
    public enum DeviceRestrictions
    {
        /// <summary>
        /// unknown is 0, so it means no restriction bits are set, not a restriction of its own.
        /// </summary>
        unknown = 0,
        assistant = 1,
        camera = 2,
        youtube = 4,
        browser = 8,
        browserpopups = 16,
        browsercookies = 32,
        browserjavascript = 64,
        simplepin = 128,
        appinstallation = 256,
        cloudbackup = 512,
        cloudsync = 1024,
        encryptedbackup = 2048,
        explicitcontent = 4096,
        roamingbackgrounddata = 8192,
        inapppurchase = 16384,
        screenshot = 32768,
        voicedialing = 65536,
        appstore = 131072,
        untrustedcerts = 262144,
        videoconference = 524288,
        storagecard = 1048576
    }

    [FlagsAttribute]
    public enum DeviceSupport
    {
        /// <summary>
        /// A device may support several management kinds at once; Unknown means none are set.
        /// </summary>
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
        /// <summary>
        /// ElevatedManagement is not a platform bit; it combines with a platform value.
        /// </summary>
        ElevatedManagement = 0x00020000,
        AndroidSonyXP = 0x00040000
    }

    [FlagsAttribute]
    public enum DeviceConnectivity
    {
        /// <summary>
        /// Levels use every other bit (1, 4, 16, 64) plus 0x80 and 0x100 for the offline states.
        /// </summary>
        Unknown = 0x00000000,
        Online = 0x00000001,
        Ok = 0x00000004,
        Poor = 0x00000010,
        Bad = 0x00000040,
        Offline = 0x00000080,
        None = 0x00000100
    }
    
    /// <summary>
    /// online and offline take implicit values 1 and 2.
    /// </summary>
    public enum DeviceMode
    {
        unknown = 0,
        online,
        offline
    }

    public enum DeviceOwnership
    {
        /// <summary>
        /// Corporate is 0, so an unset ownership reads as Corporate.
        /// </summary>
        Corporate = 0,
        Private = 1,
        Both = 2
    }

    [FlagsAttribute]
    public enum DeviceSync
    {
        None = 0x00000000,
        Active = 0x00000001,
        Ok = 0x00000002,
        Poor = 0x00000004,
        Disabled = 0x00000008,
        Never = 0x00000010,
        /// <summary>
        /// Reserved bits; do not assign them a new meaning while stored values may still have them
        /// set.
        /// </summary>
        NOT_USED1 = 0x00000020,
        NOT_USED2 = 0x00000040
    }    

    [FlagsAttribute]
    public enum GpsState
    {
        unknown = 0,
        unavailable = 1,
        turned_off = 2,
        turned_on = 4,
        has_fix = 8,
        cached_data = 16
    }

    [FlagsAttribute]
    public enum LogAttribute
    {
        include_on_session = 1,
        is_active = 2
    }

    [FlagsAttribute]
    public enum MemcardAttribute
    {
        none = 0,
        removable = 1,
        system = 2,
        boot = 4,
        read_only = 8,
        hidden = 16
    }

    public enum PluginType
    {
        unknown = 0,
        built_in = 1,
        dynamic = 2
    }

    public enum SyncDeviceOperation
    {
        /// <summary>
        /// Set, Add and Remove take 0, 1 and 2; Clear is 4, so 3 is unused.
        /// </summary>
        Set,
        Add,
        Remove,
        Clear = 4
    }

    /// <summary>
    /// Values are powers of two but the type is not a flags enum.
    /// </summary>
    public enum WifiEncryption
    {
        unknown = 0,
        wep = 1,
        tkip = 2,
        aes = 4
    }

    public enum WifiMode
    {
        unknown = 0,
        infrastructure = 1,
        adhoc = 2,
        automatic = 4
    }

    public enum WifiNetworkStatus
    {
        unknown = 0,
        non_operational = 1,
        unreachable = 2,
        disconnected = 4,
        connecting = 8,
        connected = 16,
        operational = 32
    }

    public enum WifiSecurity
    {
        unknown = 0,
        open = 1,
        shared = 2,
        wpa = 4,
        wpa_psk = 8,
        wpa2 = 16,
        wpa2_psk = 32
    }

    public enum CellularLineStatus
    {
        unknown = 0,
        ready = 1,
        unavailable = 2,
        ringing = 4,
        callinprogress = 8,
        asleep = 16,
        connecting = 32
    }

    public enum CellularNetworkStatus
    {
        unknown = 0,
        unregistered = 1,
        home = 2,
        attempting = 4,
        denied = 8,
        roaming = 16
    }

    /// <summary>
    /// Bit 512 is skipped; vpn, proxy, oma and scep are not radio network types but share this
    /// enum.
    /// </summary>
    public enum CellularNetworkType
    {
        unknown = 0,
        gsm = 1,
        gprs = 2,
        edge = 4,
        xrtt = 8,
        xevdo = 16,
        xevdv = 32,
        umts = 64,
        hsdpa = 128,
        cdma = 256,
        vpn = 1024,
        proxy = 2048,
        oma = 4096,
        scep = 8192
    }

    public enum CellularRadioType
    {
        unknown = 0,
        gsm = 1,
        cdma = 2,
        sip = 4
    }
}
