/*
 * Stores the eight bytes of a 64-bit value from BitConverter and reads them back as 32- or 16-bit
 * pieces, in the machine's byte order. On a little-endian machine, 0x0000000100000002 gives
 * LowInt32 2 and HighInt32 1.
 */
using System;

namespace Welronix.Util
{
    public class LongParserHelper
    {
        byte[] b;

        public LongParserHelper(long v)
        {
            b = BitConverter.GetBytes(v);
        }

        /// <summary>
        /// When the string has no content, b stays null, so every accessor then throws.
        /// </summary>
        public LongParserHelper(String longValue)
        {
            if (StringUtil.HasContent(longValue))
            {
                b = BitConverter.GetBytes(long.Parse(longValue));
            }
        }


        public Int32 LowInt32
        {
            get
            {
                return BitConverter.ToInt32(b, 0);
            }
        }

        public Int32 HighInt32
        {
            get
            {
                return BitConverter.ToInt32(b, 4);
            }
        }

        /// <summary>
        /// index selects a 2-byte slot: 0 to 3 cover all eight bytes, and 4 or more throws.
        /// </summary>
        public ushort GetUInt16(int index)
        {
            return BitConverter.ToUInt16(b, index * 2);
        }

        public Int16 GetInt16(int index)
        {
            return BitConverter.ToInt16(b, index * 2);
        }

    }
}
