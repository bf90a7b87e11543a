/*
 * Contracts for device inventory: items that expose a checksum and a validity test, and a device
 * that carries identity, hardware, OS and engine details, status and restriction flags, and arrays
 * of plugins, adapters, apps, certificates, memory cards, MDM profiles and deployment info. The
 * device can also be read and written as XML and cloned.
 */
using System;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Data;
using Welronix.Xml;
using System.Data.Common;

namespace Welronix.Remote.Device
{
    public interface IDeviceItem : IXmlReadWrite, ICloneable
    {
        uint Checksum { get; }
        bool IsValid();
    }

    public interface IDevice : IDirectoryNode, IXmlReadWrite, ICloneable
    {
        string Id { get; }

        string Imei { get; }
        string Oemid { get; }
        string Serial { get; }

        string Key { get; }      
        string Name { get; }
        string User { get; }
        string Profile { get; }

        /// <summary>
        /// Supports is the only settable member here, and it is a flags value that can hold several
        /// support kinds at once.
        /// </summary>
        DeviceSupport Supports { get; set; }
        DeviceOwnership Ownership { get; }

        string PhoneNumber { get; }

        /// <summary>
        /// Status has no setter, so through this interface it changes only by way of the four
        /// status methods below.
        /// </summary>
        DeviceStatus Status { get; }

        DeviceRestrictions Restrictions { get; }

        DeviceMDMProfile[] MDMProfiles { get; }

        DeviceSync Sync { get; }

        long LastConnected { get; }
        long LastDeviceUpdate { get; }

        string Os { get; }
        string OsVersion { get; }
        string Platform { get; }

        string WifiMacAddress { get; }
        string Model { get; }
        string Manufacturer { get; }

        string UserAgent { get; }

        string Processor { get; }
        long MemoryTotal { get; }

        int ScreenWidth { get; }
        int ScreenHeight { get; }
        int ScreenBpp { get; }
        string EngineHostVersion { get; }
        string EngineVersion { get; }
        string EngineRoot { get; }

        DevicePlugin[] Plugins { get; }
        DeviceAdapter[] Adapters { get; }
        DeviceApplication[] Applications { get; }
        DeviceCertificate[] Certificates { get; }
        DeviceMemoryCard[] MemoryCards { get; }
        
        DeviceConnectivity Connectivity { get; }

        bool HasStatus(DeviceStatus status);
        void AddStatus(DeviceStatus status);
        void SetStatus(DeviceStatus status);
        void RemoveStatus(DeviceStatus status);

        Welronix.Remote.Deploy.TargetDeploymentInfo[] DeploymentInfo { get; }
    }
}
