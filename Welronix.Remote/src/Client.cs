/*
 * Flag enumerations for message header options and read/write activity, plus the trend of a queue.
 */
using System;
using System.Security.Principal;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote.Messaging;
using Welronix.Remote;
using Welronix.Remote.App;
using Welronix.Remote.AgentCheck;
using System.Timers;
using Welronix.Remote.HostedApp;

namespace Welronix.Remote
{
    //
    // Flags
    //
    [FlagsAttribute]
    public enum RTHeaderFlags
    {
        None = 0x00000000,
        Compression = 0x00000001,
        Priority = 0x00000002,
        Encrypted = 0x00000004
    }

    [FlagsAttribute]
    public enum RTActivity
    {
        None = 0x00000000,
        StartRead = 0x00000001,
        Read = 0x00000002,
        FinishRead = 0x00000004,
        StartWrite = 0x00000008,
        Write = 0x00000010,
        FinishWrite = 0x00000020,
        /// <summary>
        /// All combines the six activity bits: 1 | 2 | 4 | 8 | 16 | 32 = 63.
        /// </summary>
        All = StartRead | FinishRead | Read | StartWrite | Write | FinishWrite
    }

    /// <summary>
    /// Steady is 0, so an unset trend reads as steady.
    /// </summary>
    public enum TcQueueState
    {
        Steady = 0,
        Growing = 1,
        Shrinking = 2
    }
}
