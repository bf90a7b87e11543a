/*
 * Talk protocol commands are distinct bits from 0x1 (Ping) to 0x100 (Status); Unknown is 0.
 */
using System;

namespace Welronix.Remote
{
    public enum WelronixTalkCommand
    {
        Unknown = 0x00000000,
        Ping = 0x00000001,
        Connect = 0x00000002,
        Login = 0x00000004,
        Version = 0x00000008,
        Message = 0x00000010,
        Event = 0x00000020,
        Terminate = 0x00000040,
        Update = 0x00000080,
        Status = 0x00000100
    }
}
