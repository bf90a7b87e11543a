/*
 * Defines bit-flag enums for kinds of device change and kinds of device event, and a device-group
 * event about one node. The event keeps its kind as a uint and rebuilds the name from DeviceEvents
 * each time it is read, so EventId and EventName cannot drift apart. Its properties have private
 * setters and are set only by the constructor.
 */
using System;
using Welronix.Common;
using Welronix.Remote.Device;
using Newtonsoft.Json;

namespace Welronix.Remote.Event
{
    /// <summary>
    /// Each member is a single bit, so changes combine with bitwise OR, e.g. NameUpdate |
    /// BatteryUpdate gives 0x100010; None means no bits set.
    /// </summary>
    [Flags]
    public enum DeviceEventFlag
    {
        None = 0,
        Update = 1,
        DeviceStatus = 2,
        AppUpdate = 4,
        LocationUpdate = 8,
        NameUpdate = 0x10,
        ProfileUpdate = 0x20,
        ImeiUpdate = 0x40,
        RestrictionUpdate = 0x80,
        NetworkUpdate = 0x100,
        DeploymentUpdate = 0x200,
        UserUpdate = 0x400,
        ConnectivityUpdate = 0x800,
        SyncUpdate = 0x1000,
        SecurityUpdate = 0x2000,
        CertUpdate = 0x4000,
        MDMProfileUpdate = 0x8000,
        AdapterUpdate = 0x10000,
        BackupUpdate = 0x20000,
        NotesUpdate = 0x40000,
        MemoryUpdate = 0x80000,
        BatteryUpdate = 0x100000,
        /// <summary>
        /// This bit is still reserved; reusing it would make stored or exchanged masks that already
        /// carry it read as a new meaning.
        /// </summary>
        NOT_USED_5 = 0x200000
    }

    /// <summary>
    /// Also one bit per member, so a single value can report several events at once.
    /// </summary>
    [Flags]
    public enum DeviceEvents
    {
        Unknown = 0,
        DeviceConnected = 1,
        DeviceDisconnected = 2,
        DeviceCreated = 4,
        DeviceAdded = 8,
        DeviceRemoved = 0x10,
        DeviceDeleted = 0x20,
        DeviceModified = 0x40,
        DeviceGroupAdded = 0x80,
        DeviceGroupRemoved = 0x100,
        DeviceGroupModified = 0x200,
        DeviceRegistered = 0x400,
        DeviceReConnected = 0x800,
        DeviceUpdated = 0x1000,
        DeviceDirectConnect = 0x2000,
        DeviceDirectDisconnect = 0x4000,
        DeviceReRegister = 0x8000,
        DeviceRegisterFailure = 0x10000,
    }
}

namespace Welronix.Remote.Event
{
    /// <summary>
    /// A Device group event about one device node.
    /// </summary>
    [Serializable]
    public class DeviceEvent : IEvent
    {
        public DeviceEvent(DeviceEvents eventId, string domain, string nodeId, string description)
        {
            // The kind is stored as a plain uint, so the value can leave this class without the
            // enum type.
            this.EventId = (uint)eventId;
            this.Domain = domain;
            this.NodeId = nodeId;
            this.Description = description;
        }

        public uint EventId { get; private set; }

        /// <summary>
        /// Casting back through a Flags enum gives a comma-separated list for combined bits, e.g.
        /// "DeviceConnected, DeviceAdded", "Unknown" for 0, and just the number when some set bit
        /// has no name.
        /// </summary>
        public string EventName { get { return ((DeviceEvents)this.EventId).ToString(); } }

        public EventGroup EventGroup { get { return EventGroup.Device; } }

        public string Description { get; private set; }

        public string Domain { get; private set; }

        public string NodeId { get; private set; }

        public override string ToString()
        {
            // Joins the derived name and the description with an arrow for logging.
            return EventName + " -> " + Description;
        }
    }
}
