/*
 * Cluster types: message kinds, callback event kinds, command codes, client option flags and
 * server connection status, plus the callback interface that receives them. The interface has one
 * method per event family, so each event enumeration reaches the listener through its own method
 * together with the server, service or domain it concerns. Commands and messages arrive as objects
 * of their own, and a change of master is reported as a bool.
 */
using System;
using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Deploy;
using Welronix.Remote.Statistics;
using Welronix.Remote.Data;
using Welronix.Remote.App;
using Welronix.Xml;

namespace Welronix.Remote.Cluster
{
    /// <summary>
    /// Values skip 0x002, so Command is 0x004 and Message is 0x008.
    /// </summary>
    public enum ClusterMessageType
    {
        Unknown = 0x000,
        Heartbeat = 0x001,
        Command = 0x004,
        Message = 0x008
    }

    /// <summary>
    /// Only Connect has an explicit value and the rest count up from it, so Connected = 1 through
    /// InvalidDeviceSession = 4.
    /// </summary>
    public enum ClusterCallbackEvent
    {
        Connect = 0,
        Connected,
        Disconnected,
        Ping,
        InvalidDeviceSession
    }

    public enum ClusterCallbackServerEvent
    {
        NewServer = 0,
        ServerHeartbeat,
        DropServer,
        NewDomain,
        DropDomain
    }

    public enum ClusterCallbackServiceEvent
    {
        NewService = 0,
        ServiceHeartbeat,
        DropService
    }

    /// <summary>
    /// Each command code is a distinct bit from 0x001 to 0x400.
    /// </summary>
    public enum ClusterCmd
    {
        Unknown = 0x000,

        FileUpdate = 0x001,
        UserUpdate = 0x002,
        ProfileUpdate = 0x004,
        MetadataUpdate = 0x008,
        LoadDomain = 0x010,
        UnloadDomain = 0x020,
        ReloadDomain = 0x040,
        CertificateUpdate = 0x080,
        UpdateCloudExtender = 0x100,
        Shutdown = 0x200,

        NOT_USED_1024 = 0x400
    }

    /// <summary>
    /// Options are bits and combine, e.g. AutoConnect | ProcessCommands = 0x5.
    /// </summary>
    [FlagsAttribute]
    public enum ClusterClientOption
    {
        None = 0x0,
        AutoConnect = 0x1,
        IgnoreSelf = 0x2,
        ProcessCommands = 0x4,
        LoadedDomainsOnly = 0x8,
        KeepHistory = 0x10,
        LoadDomainAcl = 0x20
    }

    /// <summary>
    /// Each status is a distinct bit, with None (0) before any connection attempt is reported.
    /// </summary>
    public enum ClusterServerInfoStatus
    {
        None = 0,
        Connecting = 0x1,
        Connected = 0x2,
        ConnectionError = 0x4,
        ConnectionFailed = 0x8
    }

    public interface IClusterClientCallback
    {
        void OnClusterEvent(ClusterCallbackEvent cce, ClusterServerInfo ci);
        void OnClusterServerEvent(ClusterCallbackServerEvent cce, ClusterServerInfo ci, string domain);
        void OnClusterServiceEvent(ClusterCallbackServiceEvent cce, ClusterServiceInfo ci);
        void OnClusterCommand(ClusterCommand cmd);
        void OnClusterMessage(ClusterMessage msg);
        void OnMasterChanged(bool master);
    }
}
