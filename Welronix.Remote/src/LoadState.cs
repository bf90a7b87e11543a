/*
 * Load levels None, Info and Full plus Dirty, as bit values without the Flags attribute.
 */
namespace Welronix.Remote
{
  public enum LoadState
  {
    None = 0,
    Info = 0x1,
    Full = 0x2,
    Dirty = 0x4
  }
}
