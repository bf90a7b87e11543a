/*
 * Bit-flag file and directory event kinds for add, remove and modify; IFileStorageWatcher.Events
 * takes this type as its mask.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum FileEvents
    {
        Unknown				= 0,
        FileAdded			= 0x00000001,
        FileRemoved			= 0x00000002,
        FileModified		= 0x00000004,
        DirectoryAdded		= 0x00000008,
        DirectoryRemoved	= 0x00000010,
        DirectoryModified	= 0x00000020,
    }
}
