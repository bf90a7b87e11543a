/*
 * Bit-flag system event kinds for statistics, scheduler items, certificate changes, storage
 * cleanup and domain state.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum SystemEvents
    {
        Unknown						= 0,
        Statistics					= 0x00000001,
        SchedulerAddItem			= 0x00000002,
        SchedulerRemoveItem			= 0x00000004,
        SchedulerUpdateItem			= 0x00000008,
        ServerCertificateChanged	= 0x00000010,
        ClientCertificateChanged	= 0x00000020,
        StorageCleanupFinished      = 0x00000040,
        DomainStatus                = 0x00000080,
        DomainUpdate                = 0x00000100,
        /// <summary>
        /// NOT_USED_512 and NOT_USED_1024 still hold bits 0x200 and 0x400, so a new kind has to
        /// start at 0x800.
        /// </summary>
        NOT_USED_512                = 0x0000200,
        NOT_USED_1024               = 0x0000400
    }
}
