/*
 * Holds a byte array and the count of its leading bytes that carry data, as queued by
 * NoBlockSocket's receive methods.
 */
using System;

namespace Welronix.Net
{
    public class SocketBuffer
    {
        public byte[] Buffer;
        public int Len;

        public SocketBuffer()
        {
            Buffer = null;
            Len = 0;
        }

        public SocketBuffer(int bufferSize)
        {
            Buffer = new byte[bufferSize];
            Len = 0;
        }

        public SocketBuffer(byte[] buffer, int len)
        {
            Buffer = buffer;
            Len = len;
        }
    }
}
