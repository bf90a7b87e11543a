/*
 * Holds one index record that pairs a local path with a server path, along with a creation value,
 * size, checksum, state, file id and node attributes, all as public settable properties. Update
 * takes every value except IdxCreated from another entry, so a record can absorb new data in place
 * and keep its index time. Clone builds a new record with the same values.
 */
using System;

namespace Welronix.Remote.VirtualFolders
{
    /// <summary>
    /// Links a local file path to its server path with size, checksum and state.
    /// </summary>
    public class VFIndexEntry : ICloneable
    {
        public string LocalPath { get; set; }
        public string ServerPath { get; set; }
        public long Checksum { get; set; }
        public long Created { get; set; }
        public long Size { get; set; }
        public VFIndexEntryState State { get; set; }
        public DateTime IdxCreated { get; set; }
        public string FileId { get; set; }
        public NodeAttribute NodeAttributes { get; set; }

        public VFIndexEntry(string localpath, string serverpath, long created, long size, long checksum, VFIndexEntryState state, string fileid = null, NodeAttribute attributes = NodeAttribute.None)
        {
            LocalPath = localpath;
            ServerPath = serverpath;
            Checksum = checksum;
            Created = created;
            Size = size;
            State = state;
            // IdxCreated is the construction time; a clone keeps the original's and Update leaves
            // it unchanged.
            IdxCreated = System.DateTime.Now;
            FileId = fileid;
            NodeAttributes = attributes;
        }

        /// <summary>
        /// entry must not be null, because the first property read on it would throw a
        /// NullReferenceException.
        /// </summary>
        public void Update(VFIndexEntry entry)
        {
            ServerPath = entry.ServerPath;
            LocalPath = entry.LocalPath;
            Checksum = entry.Checksum;
            Created = entry.Created;
            Size = entry.Size;
            State = entry.State;
            FileId = entry.FileId;
            NodeAttributes = entry.NodeAttributes;
        }

        public object Clone()
        {
            // The object initializer runs after the constructor, so it replaces the constructor's
            // fresh time with this entry's.
            return new VFIndexEntry(LocalPath, ServerPath, Created, Size, Checksum, State, FileId, NodeAttributes) { IdxCreated = IdxCreated };
        }
    }
}
