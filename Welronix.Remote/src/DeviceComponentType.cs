/*
 * Device component kinds as bit values: engine, plugin, control and resource.
 */
namespace Welronix.Remote
{
  public enum DeviceComponentType
  {
    engine = 0x01,
    plugin = 0x02,
    control = 0x04,
    resource = 0x08
  }
}
