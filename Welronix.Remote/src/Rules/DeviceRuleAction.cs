/*
 * Device rule actions; the values are powers of two, though the enum has no Flags attribute.
 */
using Welronix.Common;
using Welronix.Xml;
using Welronix.Remote.Event;
using Welronix.Collection;

namespace Welronix.Remote.Rules
{
    public enum DeviceRuleAction
    {
        None = 0,
        RemoveSyncPartnership = 0x00000001,
        Filter = 0x00000002,
        BlockSync = 0x00000004,
        AllowSync = 0x00000008
    }
}
