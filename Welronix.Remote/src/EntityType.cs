/*
 * Entity kind flags. All (0x3BF, that is 959) combines every defined member; bit 0x40 has no
 * member.
 */
using System;

namespace Welronix.Remote
{
  [Flags]
  public enum EntityType
  {
    Unknown = 0,
    User = 1,
    Device = 2,
    File = 4,
    Deployment = 8,
    Package = 16,
    Policy = 32,
    Group = 128,
    SupportCase = 256,
    GenericPackage = 512,
    All = 0x3BF
  }
}
