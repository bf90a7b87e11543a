/*
 * Bit-flag support case and support session events; the case kinds use the low bits and the
 * session kinds start at 0x20.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum SupportEvents
    {
        Unknown						 = 0,
        SupportCaseCreated			 = 0x00000001,
        SupportCaseModified			 = 0x00000002,
        SupportCaseDeleted           = 0x00000004,
        SupportSessionCreated		 = 0x00000020,
        SupportSessionModified		 = 0x00000040,
    }
}
