using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.GroupLicenses
{
    public enum AcquisitionKind
    {
        /** The group license was created because a free entitlement was accepted. */
        Free,

        /** The group license was created by the purchase of a license for a product. */
        BulkPurchase,
    }

    public enum LicensePermissions
    {
        /**
         * Signifies permissions that are currently approved and will not require someone to accept new
         * permissions in order to install.
         */
        CurrentApproved,

        /** Signifies permissions that are approved and will need someone to accept new ones. */
        NeedsReapproval,

        /** Signifies current and all future approved permissions. */
        AllCurrentAndFutureApproved,
    }
}
