using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Enterprises
{
    /// <summary>
    /// Has the same first two members as the one in Devices; the two are distinct types and are not
    /// interchangeable.
    /// </summary>
    public enum DeviceManagementType
    {
        /** A managed device. */
        ManagedDevice,

        /** The work profile on a personally-owned device. */
        ManagedProfile,
    }

    public enum InstallFailureReason
    {
        /** The installation failed because it timed out. */
        Timeout,

        /** The installation failed for an unknown reason. */
        Unknown,
    }

    public enum NotificationEventType
    {
        /** Product approval. This notification sent when a product is approved or unapproved. */
        ProductApproval,

        /** Install failure. This notification sent when an app cannot be installed on a device. */
        InstallFailure,

        /**
         * App update. This notification sent when an app update is available for an app on a device.
         */
        AppUpdate,

        /**
         * New permissions. This notification sent when there are new permissions for an approved app
         * that need user approval.
         */
        NewPermissions,

        /**
         * App restrictions schema change. This notification sent when a product is reapproved and there
         * is a change in the app restrictions schema.
         */
        AppRestrictionsSchemaChange,

        /**
         * Product availability change. This notifcation sent when a product is published or unpublished
         * by the maintainer.
         */
        ProductAvailabilityChange,

        /** New device. This notifcation sent when a device is enrolled with an EMM. */
        NewDevice,
    }

    public enum NotificationRequestMode
    {
        /**
         * Requests without the parameter or requests with notificationMode=returnImmediately, the HTTP
         * request returns immediately even if no messages are available.
         */
        ReturnImmediately,

        /**
         * Requests with the parameter notificationMode=waitForNotifications, the HTTP request blocks
         * until an update notification is available.
         */
        WaitForNotifications,
    }

    public enum StoreLayoutType
    {
        /** The store layout that includes all products marked as visible on Google Play. */
        Basic,

        /** The store layout that contains a custom subset of products. */
        Custom,

        /** An unsupported store layout. */
        Unknown,
    }

}
