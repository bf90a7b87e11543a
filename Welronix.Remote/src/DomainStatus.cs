/*
 * Domain states as bit values, from Unknown to Disabled.
 */
namespace Welronix.Remote
{
  public enum DomainStatus
  {
    Unknown      = 0x00,
    Initialized  = 0x01,
    Loading      = 0x02,
    Ok           = 0x04,
    Error        = 0x08,
    Disabled     = 0x10
  }
}
