/*
 * Host kind flags that ACL items combine; an item with Unknown matches every host kind.
 */
using System;

namespace Welronix.Remote
{
  [Flags]
  public enum HostType
  {
    Unknown = 0,
    Incomplete = 0x01,
    SOCKS = 0x02,
    DC = 0x04,
    HTTP = 0x08,
    OMA = 0x10,
    SyncML = 0x20,
    RT = 0x40,
    LDAP = 0x80
  }
}
