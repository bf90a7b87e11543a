/*
 * Message kind flags and message direction; direction starts at 1, so 0 names neither direction.
 */
using System;
using Welronix.Common;

namespace Welronix.Remote
{
    [FlagsAttribute]
    public enum MessageType
    {
        Unknown = 0x00000000,
        Method = 0x00000001,
        Response = 0x00000002
    }

    public enum MessageDirection
    {
        Inbound = 1,
        Outbound=2
    }
}
