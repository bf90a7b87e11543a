/*
 * Bit-flag data event kinds; one nonzero kind, with Unknown as zero.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum DataEvents
    {
        Unknown = 0,
        DataViewModified = 1,
    }
}
