using System;
using Welronix.Remote;

namespace Welronix.Net.Transport
{
    /// <summary>
    /// WelronixTalk v1 packet header (30 bytes after the 2-byte signature, little-endian).
    /// </summary>
    public class RTHeader
    {
        public long TransportId { get; set; }
        public RTHeaderFlags Flags { get; set; }
        public WelronixTalkCommand Command { get; set; }
        public int Size { get; set; }
        public int Offset { get; set; }
        public int TotalSize { get; set; }
        public uint TotalChecksum { get; set; }
    }

    /// <summary>
    /// WelronixTalk v2 packet header (54 bytes): the v1 fields plus the sender's real address,
    /// domain hash and client type.
    /// </summary>
    public class RTHeaderV2 : RTHeader
    {
        public int RealPort { get; set; }
        public long RealIp { get; set; }
        public ulong Domain { get; set; }
        public int ClientType { get; set; }
    }

    public static class RTHeaderHelper
    {
        public const ushort SignatureV1 = 49099;
        public const ushort SignatureV2 = 49100;
        public const int SizeV1 = 30;
        public const int SizeV2 = 54;

        public static RTHeader CreateHeader(long id, RTHeaderFlags flags, WelronixTalkCommand cmd, int size, int offset, int totalSize, uint crc)
        {
            return Fill(new RTHeader(), id, flags, cmd, size, offset, totalSize, crc);
        }

        public static RTHeader CreateHeader(long id, RTHeaderFlags flags, WelronixTalkCommand cmd, int size, int offset, int totalSize, uint crc,
                                            int realPort, long realIp, ulong domain, int clientType)
        {
            RTHeaderV2 h = (RTHeaderV2)Fill(new RTHeaderV2(), id, flags, cmd, size, offset, totalSize, crc);
            h.RealPort = realPort;
            h.RealIp = realIp;
            h.Domain = domain;
            h.ClientType = clientType;
            return h;
        }

        private static RTHeader Fill(RTHeader h, long id, RTHeaderFlags flags, WelronixTalkCommand cmd, int size, int offset, int totalSize, uint crc)
        {
            h.TransportId = id;
            h.Flags = flags;
            h.Command = cmd;
            h.Size = size;
            h.Offset = offset;
            h.TotalSize = totalSize;
            h.TotalChecksum = crc;
            return h;
        }

        /// <summary>
        /// Null when the buffer is not a v1 header or its sizes do not fit together.
        /// </summary>
        public static RTHeader ReadHeaderV1(byte[] header)
        {
            return header != null && header.Length == SizeV1 ? Read(new RTHeader(), header) : null;
        }

        public static RTHeader ReadHeaderV2(byte[] header)
        {
            if (header == null || header.Length != SizeV2)
                return null;
            RTHeaderV2 h = Read(new RTHeaderV2(), header) as RTHeaderV2;
            if (h != null)
            {
                h.RealPort = BitConverter.ToInt32(header, 30);
                h.RealIp = BitConverter.ToInt64(header, 34);
                h.Domain = BitConverter.ToUInt64(header, 42);
                h.ClientType = BitConverter.ToInt32(header, 50);
            }
            return h;
        }

        private static RTHeader Read(RTHeader h, byte[] b)
        {
            Fill(h, BitConverter.ToInt64(b, 0), (RTHeaderFlags)BitConverter.ToUInt16(b, 8), (WelronixTalkCommand)BitConverter.ToUInt32(b, 10),
                 BitConverter.ToInt32(b, 14), BitConverter.ToInt32(b, 18), BitConverter.ToInt32(b, 22), BitConverter.ToUInt32(b, 26));
            bool valid = h.Size >= 0 && h.Offset >= 0 && h.TotalSize >= 0 && (long)h.Offset + h.Size <= h.TotalSize;
            return valid ? h : null;
        }

        /// <summary>
        /// Signature and header as sent on the wire: 32 bytes for v1, 56 for v2.
        /// </summary>
        public static byte[] WriteHeader(RTHeader h)
        {
            RTHeaderV2 h2 = h as RTHeaderV2;
            byte[] b = new byte[2 + (h2 != null ? SizeV2 : SizeV1)];
            Put(b, 0, BitConverter.GetBytes(h2 != null ? SignatureV2 : SignatureV1));
            Put(b, 2, BitConverter.GetBytes(h.TransportId));
            Put(b, 10, BitConverter.GetBytes((ushort)h.Flags));
            Put(b, 12, BitConverter.GetBytes((uint)h.Command));
            Put(b, 16, BitConverter.GetBytes(h.Size));
            Put(b, 20, BitConverter.GetBytes(h.Offset));
            Put(b, 24, BitConverter.GetBytes(h.TotalSize));
            Put(b, 28, BitConverter.GetBytes(h.TotalChecksum));
            if (h2 != null)
            {
                Put(b, 32, BitConverter.GetBytes(h2.RealPort));
                Put(b, 36, BitConverter.GetBytes(h2.RealIp));
                Put(b, 44, BitConverter.GetBytes(h2.Domain));
                Put(b, 52, BitConverter.GetBytes(h2.ClientType));
            }
            return b;
        }

        private static void Put(byte[] target, int offset, byte[] value)
        {
            Buffer.BlockCopy(value, 0, target, offset, value.Length);
        }
    }
}
