/*
 * Enums for the Windows Store for Business catalog: commands, alternate ids, inventory policy and
 * state, license types, parameter placement, architectures, package formats, and seat actions and
 * states.
 */
using System;

namespace Welronix.Remote.Microsoft.Store
{
    public enum WsbAlternateIdentifierType
    {
        Unknown = 0,
        LegacyWindowStoreProductId = 1,
        LegacyWindowsPhoneProductId = 2,
        RedirectToThresholdProductId = 3
    }

    public enum WsbCommand
    {
        GetInventory,
        GetProductDetails,
        GetLocalizedProductDetails,
        GetSeat,
        GetSeats,
        AssignSeat,
        ReclaimSeat,
        GetSeatsAssignedToUser,
        BulkSeatOperation,
        GetProductPackages,
        GetProductPackage,
        GetOfflineLicense
    }

    public enum WsbInventoryDistributionPolicy
    {
        Open,
        Restricted
    }

    public enum WsbInventoryStatus
    {
        Active,
        Removed
    }

    [Flags]
    public enum WsbLicenseType
    {
        /// <summary>
        /// No member is zero, so a default WsbLicenseType has no name; Online | Offline is 0x0003.
        /// </summary>
        Online = 0x0001,
        Offline = 0x0002
    }

    public enum WsbParametersType
    {
        Resource,
        QueryString
    }

    [Flags]
    public enum WsbProductArchitectures
    {
        Unknown = 0,
        /// <summary>
        /// Architectures combine as flags, so x86 | x64 is 0x0006; Unknown is zero.
        /// </summary>
        Neutral = 0x0001,
        x86 = 0x0002,
        x64 = 0x0004,
        Arm = 0x0008
    }

    public enum WsbProductPackageFormat
    {
        /// <summary>
        /// Package formats are plain sequential values, not flags.
        /// </summary>
        Unknown = 0,
        Appx = 1,
        AppxBundle = 2,
        Xap = 3
    }

    public enum WsbSeatAction
    {
        Assign,
        Reclaim
    }

    public enum WsbSeatState
    {
        Active,
        Revoked
    }
}
