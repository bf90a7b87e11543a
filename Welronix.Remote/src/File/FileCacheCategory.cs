/*
 * Bit-flag categories of the file cache; values combine with OR, and Unknown is zero.
 */
using System;

namespace Welronix.Remote.File
{
    [Flags]
    public enum FileCacheCategory
    {
        Unknown				= 0,
        Private				= 0x00001,
        Deploy				= 0x00002,
        Share				= 0x00004,
        Domain				= 0x00008,
        System = 0x00010
    }
}
