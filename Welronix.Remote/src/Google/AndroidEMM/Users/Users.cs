using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Users
{
    /// <summary>
    /// Unknown sits between other members, so its value is 2 and the default value of 0 is
    /// AllApproved.
    /// </summary>
    public enum ProductSetBehavior {
        /** Grant all approved transitive dependencies for the listed apps. */
        AllApproved,

        /** Grant access to all products. */
        IncludeAll,

        /** The product set is unknown. */
        Unknown,

        /** Grant only the listed apps and their required transitive dependencies. */
        Whitelist,
    }

    public enum UserAccountType
    {
        /**
         * Device account will be added to the device if it is available, otherwise personal user
         * account will be created.
         */
        Auto,

        /** A 'device' Android account user. */
        DeviceAccount,

        /** A personal Android account user. */
        UserAccount,
    }

    public enum UserManagementType
    {
        /** Uses an EMM-provisioned managed Google Play Accounts account. */
        EMMManaged,

        /** Uses a managed Google domain account. The administrator will need to delete the user in the managed Google domain to remove this account. */
        GoogleManaged,
    }
}
