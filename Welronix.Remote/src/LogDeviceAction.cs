/*
 * Device action codes numbered from 1000. Codes 1000–1023 cover lifecycle, registration and
 * connection events, 1100–1112 cover changes to device records, ownership and sync, and 1199 is
 * General. NotUsed is zero.
 */
namespace Welronix.Remote
{
  public enum LogDeviceAction
  {
    NotUsed = 0,
    DeviceCreate = 1000,
    DeviceLock = 1001,
    DeviceUnlock = 1002,
    DeviceWipe = 1003,
    DeviceDelete = 1004,
    DeviceConnect = 1005,
    DeviceHostChange = 1006,
    DeviceDisconnect = 1007,
    DeviceInfo = 1008,
    DeviceSms = 1009,
    DeviceRegistered = 1010,
    DeviceUnregister = 1011,
    DeviceDirectConnect = 1012,
    DeviceReboot = 1013,
    DeviceActivated = 1014,
    DevicePin = 1015,
    DeviceStart = 1016,
    DeviceShutdown = 1017,
    DeviceSettings = 1018,
    DeviceSmsRegistration = 1019,
    DeviceMailRegistration = 1020,
    DeviceSessionTerminated = 1021,
    DeviceReRegister = 1022,
    DeviceRegister = 1023,

    /// <summary>
    /// Numbers 1106 to 1109 have no member.
    /// </summary>
    DeviceModify = 1100,
    DeviceMove = 1101,
    DeviceAdd = 1102,
    DeviceRemove = 1103,
    DeviceClientUninstalled = 1104,
    DeviceClientReinstalled = 1105,
    DeviceSyncPaired = 1110,
    DeviceOwnership = 1111,
    DeviceSyncUnarchived = 1112,

    General = 1199
  }
}
