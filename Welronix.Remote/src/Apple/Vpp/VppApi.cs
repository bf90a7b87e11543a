/*
 * Enumerations used with the Apple Vpp API: the commands it can be sent, license association
 * direction, its numeric error codes, license and user states, how a license target is identified,
 * the outcome of a bulk license change, and pricing quality.
 */
namespace Welronix.Remote.Apple.Vpp
{
    /// <summary>
    /// Association is 0, so a default value means association rather than disassociation.
    /// </summary>
    public enum VppAssociationType
    {
        Association = 0,
        Disassociation = 1
    }

    public enum VppCommand
    {
        User = 0,
        Users = 1,
        RegisterUser = 2,
        EditUser = 3,
        RetireUser = 4,
        Licenses = 5,
        AssociateLicense = 6,
        DisassociateLicense = 7,
        ClientConfiguration = 8,
        Assets = 9,
        ManageLicenses = 10
    }

    /// <summary>
    /// Unassigned is 9000 and the remaining codes run without gaps from 9600 to 9628, so a default
    /// value (0) is not a named code.
    /// </summary>
    public enum VppErrorCode
    {
        Unassigned = 9000,
        MissingRequiredArgument = 9600,
        LoginRequired = 9601,
        InvalidArgument = 9602,
        InternalError = 9603,
        ResultNotFound = 9604,
        AcccountStoreFrontIncorrect = 9605,
        ErrorConstructingToken = 9606,
        LicenseIsIrrevocable = 9607,
        EmptyResponseFromSharedDataService = 9608,
        RegisteredUserNotFound = 9609,
        LicenseNotFound = 9610,
        AdminUserNotFound = 9611,
        FailedToCreateClaimJob = 9612,
        FailedToCreateUnclaimJob = 9613,
        InvalidDateFormat = 9614,
        OrgCountryNotFound = 9615,
        LicenseAlreadyAssigned = 9616,
        UrlHasMoved = 9617,
        UserAlreadyRetired = 9618,
        LicenseNotAssociated = 9619,
        UserAlreadyDeleted = 9620,
        TokenExpired = 9621,
        InvalidAuthenticationToken = 9622,
        InvalidApplePushToken = 9623,
        LicenseRefundedAndNotValid = 9624,
        StokenRevoked = 9625,
        LicenseAlreadyAssignedToDifferentUser = 9626,
        LicenseToFrequentlyReassociated = 9627,
        LicenseNotEligibleForDeviceAssignment = 9628
    }

    /// <summary>
    /// Available (0) is the default; the other two states tell whether a device or a user holds the
    /// license.
    /// </summary>
    public enum VppLicenseStatus
    {
        Available = 0,
        AssociatedWithDevice = 1,
        AssociatedWithUser = 2
    }

    /// <summary>
    /// None (0) means no target kind has been set.
    /// </summary>
    public enum VppLicenseTargetType
    {
        None = 0,
        ClientUserId = 1,
        LicenseId = 2,
        SerialNumber = 3
    }

    /// <summary>
    /// A partial failure has its own value (3), so testing only for FailedCompletely (2) misses it.
    /// </summary>
    public enum VppManagedLicensesStatus
    {
        None = 0,
        Success = 1,
        FailedCompletely = 2,
        FailedPartly = 3
    }

    public enum VppPricingQuality
    {
        NotSpecified = 0,
        Standard = 1,
        High = 2
    }

    /// <summary>
    /// None (0) is the default, and Retired and Deleted are separate states.
    /// </summary>
    public enum VppUserStatus
    {
        None = 0,
        Registered = 1,
        Associated = 2,
        Retired = 3,
        Deleted = 4
    }
}
