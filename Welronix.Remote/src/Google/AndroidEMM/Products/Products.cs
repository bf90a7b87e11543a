using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    public enum ApprovedPermissions
    {
        /** Grant all permissions. */
        AllPermissions,

        /** Grant only Android-dangerous permissions. */
        CurrentPermissionsOnly,
    }

    public enum DistributionChannel
    {
        /** Android apps needed only by the enterprise. */
        PrivateGoogleHosted,

        /** Android apps needed only by the enterprise and hosted on their domain if approving the app. */
        PrivateSelfHosted,

        /** Android apps available publicly and retrieved from the Play for Android Marketplace. */
        PublicGoogleHosted,
    }

    public enum ProductApprovalType
    {
        /** The app has been approved. */
        Approved,

        /** The app has not been approved. */
        Unapproved,

        /** The approval itself is an unknown value. */
        Unknown,
    }
    public enum ProductAvailabilityStatus
    {
        /** The product is visible in the Google Play Store and available to all users in domain. */
        Available,

        /**
         * The product has been removed from the Managed Google Play Store and is no longer visible to
         * all users but its entitlements are preserved. If the product had previously been approved, it
         * can be reapproved and made available again.
         */
        Removed,

        /** The product has not been published. */
        Unpublished,

        /** The product availability itself is an unknown value. */
        Unknown,
    }

    public enum ProductPermissionState
    {
        /** The product has received the users approval to grant this permission. */
        Accepted,

        /** The product required the users approval to grant this permission. */
        Required,
    }

    public enum ProductPricing
    {
        /** The product is free. */
        Free,

        /** The product is free but contains in app purchases. */
        FreeWithInAppPurchase,

        /** The product costs money. */
        Paid,

        /** The pricing itself is an unknown value. */
        Unknown,
    }
}
