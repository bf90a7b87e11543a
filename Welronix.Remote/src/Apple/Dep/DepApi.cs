/*
 * Enumerations used with the Apple Dep API: the commands it can be sent, status and error codes
 * for its results, change operations on device records, organization types, profile states, setup
 * items as combinable bits, and protocol versions.
 */
namespace Welronix.Remote.Apple.Dep
{
    public enum DepCommand
    {
        Session = 0,
        Account = 1,
        Devices = 2,
        Sync = 3,
        DeviceDetails = 4,
        Disown = 5,
        DefineProfile = 6,
        AssignProfile = 7,
        FetchProfile = 8,
        RemoveProfile = 9
    }

    public enum DepDeviceDetailsStatus
    {
        Unknown = 0,
        Success = 1,
        NotFound = 2
    }

    public enum DepDeviceResultStatus
    {
        Unknown = 0,
        Success = 1,
        NotAccessible = 2,
        Failed = 3
    }

    /// <summary>
    /// Values 1 to 4 all concern the cursor, 6 to 15 name a missing or invalid request field, and
    /// 18 and 19 are access refusals; Unknown (0) is what an unset error reads as.
    /// </summary>
    public enum DepError
    {
        Unknown = 0,
        InvalidCursor = 1,
        ExhaustedCursor = 2,
        CursorRequired = 3,
        ExpiredCursor = 4,
        NotFound = 5,
        DeviceIdRequired = 6,
        ConfigUrlRequired = 7,
        ConfigNameRequired = 8,
        FlagsInvalid = 9,
        DepartmentInvalid = 10,
        SupportPhoneInvalid = 11,
        SupportEmailInvalid = 12,
        DescriptionInvalid = 13,
        MagicInvalid = 14,
        ProfileUuidRequired = 15,
        ProfileNotFound = 16,
        MalformedRequestBody = 17,
        Unauthorized = 18,
        Forbidden = 19
    }

    public enum DepOperation
    {
        NotApplicable = 0,
        Added = 1,
        Modified = 2,
        Deleted = 3
    }

    public enum DepOrganizationType
    {
        Unknown = 0,
        Organization = 1,
        Education = 2
    }

    public enum DepProfileStatus
    {
        Empty = 0,
        Assigned = 1,
        Pushed = 2,
        Removed = 3
    }

    /// <summary>
    /// Each setup item is a single bit, so several combine into one value, e.g. Passcode | Location
    /// = 5; None (0) selects no item.
    /// </summary>
    [System.Flags]
    public enum DepSetupItems
    {
        None = 0,
        Passcode = 1,
        Registration = 2,
        Location = 4,
        Restore = 8,
        AppleId = 16,
        TermsAndConditions = 32,
        Biometric = 64,
        Payment = 128,
        Zoom = 256,
        Siri = 512,
        Diagnostics = 1024,
        Android = 2048,
        FileVault = 4096,
        DisplayTone = 8192,
        HomeButtonSensitivity = 16384
    }

    /// <summary>
    /// Versions start at 1, so an unset value (0) matches no named version.
    /// </summary>
    public enum XServerProtocolVersion
    {
        V1 = 1,
        V2 = 2,
        V3 = 3
    }
}
