/*
 * Event group flags, and the IEvent contract that pairs an event's numeric id with its name,
 * group, description and domain.
 */
using System;
using Welronix.Common;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum EventGroup
    {
        None				= 0x00000000,
        Device				= 0x00000001,
        File				= 0x00000002,
        Session             = 0x00000004,
        Deploy				= 0x00000008,
        User				= 0x00000010,
        System				= 0x00000020,
        Data				= 0x00000080,
        Support				= 0x00000100,
        Messaging			= 0x00000200,
        Custom				= 0x00000400,
        Alerts              = 0x00000800,
        Cluster				= 0x00001000,
        Info                = 0x00002000,
        Notification        = 0x00004000,
        /// <summary>
        /// All is the OR of every named group, so bit 0x40, which has no member, stays clear; a new
        /// group is only covered by All if it is also added to this expression.
        /// </summary>
        All					= Device | Session | Deploy | Data | Support | System | Messaging | File | User | Custom | Alerts | Cluster | Info | Notification
    }

    public interface IEvent
    {
        uint EventId { get; }
        string EventName { get; }
        EventGroup EventGroup { get; }
        string Description { get; }
        string Domain { get; }
    }
}
