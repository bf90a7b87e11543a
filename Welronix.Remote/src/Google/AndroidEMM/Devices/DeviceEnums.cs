using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Devices
{
    public enum DeviceAccountState
    {
        /** Account is disabled. */
        Disabled,

        /** Account is enabled. */
        Enabled,
    }

    public enum DeviceManagementType
    {
        /** A managed device. */
        ManagedDevice,

        /** The work profile on a personally-owned device. */
        ManagedProfile,

        /**
         * The device is a container app. DMType is a property of the device managed by container app. No
         * user action is needed for container app to set it.
         */
        ContainerApp,

        /**
         * The device is a container app but no dpc is set as profile owner yet. No
         * user action is needed for container app to set it.
         */
        UnmanagedProfile
    }
}
