using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Entitlements
{
    public enum EntitlementReason
    {
        /** The entitlement is free. */
        Free,

        /** The entitlement is a group license that has been claimed. */
        GroupLicense,

        /** The entitlement is a user purchase. */
        UserPurchase,
    }

    public enum EntitlementResult
    {
        /** The default value used when none of the other fields are set to TRUE. */
        None,

        /** The install was successful because it consumed a seat from an entitlement. */
        Success,

        /** The intall failed because there was not enough available seats to fulfill the request. */
        NotEnoughLicenses,

        /** The app is no longer approved by the enterprise to be installed on this device. */
        NotApproved,

        /** There were new permissions in the latest version of the app requiring reapproval. */
        NeedsReapproval,
    }
}
