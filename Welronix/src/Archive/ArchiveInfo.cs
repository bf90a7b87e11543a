/*
 * Read-only snapshot of an archive header. The constructor copies the numeric header fields once
 * and converts the creation timestamp and the description through ArchiveInternal helpers, so the
 * properties only return stored values.
 */
using System;

namespace Welronix.Archive
{
    public class ArchiveInfo
    {
        private string description = "";
        private uint version, flags, os, checksum;
        private ushort osVersionMajor, osVersionMinor;
        private DateTime created;

        public uint Version => version;
        public uint Flags => flags;
        public uint Os => os;
        public ushort OsVersionMajor => osVersionMajor;
        public ushort OsVersionMinor => osVersionMinor;
        public DateTime Created => created;
        public uint Checksum => checksum;
        public string Description => description;

        internal ArchiveInfo(ArchiveInternal.ArchiveHeader header)
        {
            version = header.version;
            flags = header.flags;
            os = header.os;
            osVersionMajor = header.osVersionMajor;
            osVersionMinor = header.osVersionMinor;
            checksum = header.checksum;
            // The creation time arrives as a low half and a high half, and the helper joins them
            // into one DateTime.
            created = ArchiveInternal.GetDateTimeFromLongLong(header.createdDateLo, header.createdDateHi);
            description = ArchiveInternal.GetArchiveHeaderDescription(header);
        }
    }
}
