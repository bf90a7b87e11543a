/*
 * User rule actions on roles, privileges, login and sync, each a distinct bit, although the enum
 * has no Flags attribute.
 */
using Welronix.Common;
using Welronix.Xml;
using Welronix.Remote.Event;
using Welronix.Collection;

namespace Welronix.Remote.Rules
{
    public enum UserRuleAction
    {
        None							= 0,
        SetRole							= 0x0001,
        AddRole							= 0x0002,
        RemoveRole						= 0x0004,
        AddPrivilege					= 0x0008,
        RemovePrivilege					= 0x0010,
        DisableLogin					= 0x0020,
        EnableLogin                     = 0x0040,
        DisableSync                     = 0x0080,
        EnableSync                      = 0x0100
    }
}
