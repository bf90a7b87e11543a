/*
 * Client state flags; Reading and Writing can combine, and Idle is zero.
 */
using System;

namespace Welronix.Remote
{
  [Flags]
  public enum ClientStatus
  {
    Idle = 0x0,
    Reading = 0x01,
    Writing = 0x02,
    Terminated = 0x4
  }
}
