/*
 * Device session contract: session, device and profile identity, client details, timing, network
 * type and supported features, with a unique key and a validity check.
 */
using System;
using Welronix.Remote.Device;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Session
{
    public interface IDeviceSession
    {
        string SessionId { get; set; }
        [Obsolete("Use Imei property instead!")]
        string DeviceId { get; }
        string Imei { get; set; }
        string Oemid { get; set; }
        string DeviceName { get; }
        string DeviceProfileId { get; }
        string UserAgent { get; set; }
        string Host { get; }
        string Domain { get; set; }
        string EngineVersion { get; set; }
        long LastCmdTime { get; set; }
        long Time { get; set; }
        CellularNetworkType NetworkType { get; }
        DeviceSupport Supports { get; }
        string ImmutableUniqueId { get; set; }
        /// <summary>
        /// GetUniqueKey returns a string key, and IsValid a bool check of the session.
        /// </summary>
        string GetUniqueKey();
        bool IsValid();
    }
}
