/*
 * Bit-flag session events for creation, timeout and termination; Unknown is zero.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum SessionEvents
    {
        Unknown						= 0,
        SessionCreated				= 0x00000001,
        SessionTimeout				= 0x00000002,
        SessionTerminated			= 0x00000004
    }
}
