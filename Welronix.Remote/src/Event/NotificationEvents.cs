/*
 * Bit-flag kinds for a notification being created, updated or removed.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum NotificationEvents
    {
        Unknown    = 0,
        Created    = 0x00000001,
        Updated    = 0x00000002,
        Removed    = 0x00000004
    }
}
