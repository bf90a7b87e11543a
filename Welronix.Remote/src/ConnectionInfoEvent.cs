/*
 * Connection lifecycle and update notices as distinct bit values, passed to
 * IConnectionInfo.OnConnectionInfoEvent. The enum has no Flags attribute.
 */
namespace Welronix.Remote
{
  public enum ConnectionInfoEvent
  {
    Unknown              = 0x0,
    Connected            = 0x1,
    Disconnected         = 0x2,
    Reconnecting         = 0x4,
    Ping                 = 0x8,
    InvalidDeviceSession = 0x10,
    CheckingForUpdates   = 0x20,
    DomainUpdate         = 0x40,
    SystemInfoUpdate     = 0x80
  }
}
