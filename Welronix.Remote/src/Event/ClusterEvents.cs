/*
 * Bit-flag event kinds for cluster servers, domains, services, commands and messages; each kind
 * owns one bit, so kinds combine with OR.
 */
using System;
using Welronix.Common;
using Newtonsoft.Json;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum ClusterEvents
    {
        Unknown = 0,
        NewServer = 1,
        DropServer = 2,
        NewDomain = 4,
        DropDomain = 8,
        NewService = 0x10,
        DropService = 0x20,
        Command = 0x40,
        Message = 0x80
    }
}
