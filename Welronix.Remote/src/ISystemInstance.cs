/*
 * Describes a system instance: name, signature, version, heartbeat, license and hardware identity,
 * master URL and start time, plus methods that return a validation code and validation XML.
 */
using System;
using Welronix.Util;

namespace Welronix.Remote
{
  public interface ISystemInstance
  {
    string InstanceName { get; }
    string Signature { get; }
    string Version { get; }
    string VersionName { get; }
    int Heartbeat { get; }

    string LicenseName { get; }
    string LicenseDisplayName { get; }
    string LicenseSerial { get; }
    string HardwareId { get; }
    string MasterUrl { get; }
    string GetValidationCode();
    string GetValidationXML();
    DateTime StartTime { get; }
  }
}
