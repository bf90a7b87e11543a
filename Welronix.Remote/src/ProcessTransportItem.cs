/*
 * Bundles a command, header flags, a checksum and payload bytes into one value.
 */
using System;

namespace Welronix.Remote
{
    internal struct ProcessTransportItem
    {
        internal WelronixTalkCommand Command;
        internal RTHeaderFlags Flags;
        internal uint Checksum;
        internal byte[] Data;

        internal ProcessTransportItem(WelronixTalkCommand command, RTHeaderFlags flags, uint checksum, byte[] data)
        {
            this.Command = command;
            this.Flags = flags;
            this.Checksum = checksum;
            this.Data = data;
        }
    }
}
