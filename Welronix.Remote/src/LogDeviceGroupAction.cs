/*
 * Device group codes 1200–1203, with General at 1299 and NotUsed as zero.
 */
namespace Welronix.Remote
{
  public enum LogDeviceGroupAction
  {
    NotUsed = 0,
    DeviceGroupCreate = 1200,
    DeviceGroupModify = 1201,
    DeviceGroupMove = 1202,
    DeviceGroupDelete = 1203,
    General = 1299  
  }
}
