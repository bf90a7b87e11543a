/*
 * Collects the chunks of one inbound message into a buffer sized from its first header. The
 * constructor copies command, checksum, flags, total size and id, plus domain, client type and
 * real address when the header is v2. AppendData copies each chunk to its offset and adds to
 * Processed, which the handler compares with TotalSize to know when the message is complete.
 */
using System;
using Welronix.Net.Transport;
using Welronix.Remote.Session;
using Welronix.Checksum;
using Welronix.Compression;
using Welronix.Serialization;

namespace Welronix.Remote
{ 
    internal class WelronixTalkTransportItem
    {
        public byte[] Data { get; private set; }

        public long Id { get; private set; }

        public int TotalSize { get; private set; }

        public int Processed { get; private set; }

        public uint Checksum { get; private set; }

        public WelronixTalkCommand Command { get; private set; }

        public RTHeaderFlags Flags { get; private set; }

        public UInt64 Domain { get; private set; }

        public ClientType ClientType { get; private set; }

        public Int64 RealIp { get; private set; }

        public int RealPort { get; private set; }

        public WelronixTalkTransportItem(RTHeader header)
        {
            this.Read(header);
            this.Processed = 0;

            if (this.TotalSize > 0)
            {
                this.Data = new byte[this.TotalSize];
            }
            else
            {
                // A zero total size leaves Data null, and AppendData then ignores chunks, so
                // Processed stays 0.
                this.Data = null;                
            }
        }

        public override string ToString()
        {
            return String.Format("{0}_size:{1}_flags:{2}", this.Command, this.TotalSize, this.Flags.ToString());
        }

        public void Read(RTHeader header)
        {
            this.Command = header.Command;
            this.Checksum = header.TotalChecksum;
            this.Flags = header.Flags;
            this.TotalSize = header.TotalSize;
            this.Id = header.TransportId;

            if (header is RTHeaderV2)
            {
                var rt2 = header as RTHeaderV2;
                this.Domain = rt2.Domain;
                this.ClientType = (ClientType)rt2.ClientType;
                this.RealIp = rt2.RealIp;
                this.RealPort = rt2.RealPort;
            }
            else
            {
                // v1 headers carry no origin data, so these fields fall back to zero and Unknown.
                this.Domain = 0;
                this.ClientType = ClientType.Unknown;
                this.RealIp = 0;
                this.RealPort = 0;
            }
        }

        /// <summary>
        /// Processed is a sum of counts, not a record of which ranges were filled; offsets 0 and
        /// 8136 with 8136 bytes each give Processed 16272.
        /// </summary>
        public void AppendData(byte[] buffer, int count, int offset)
        {
            if (this.TotalSize > 0)
            {
                Buffer.BlockCopy(buffer, 0, this.Data, offset, count);
                this.Processed += count;
            }
        }
    }
}
