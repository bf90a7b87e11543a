/*
 * Builds and inspects the fixed header of a direct connection. The Type word packs the
 * HEADER_SIGNATURE constant into its low 16 bits and a DCType into the bits above it, followed by
 * a flags word and a Guid key. CreateHeader packs these values, and GetTypeFromHeader and
 * GetTypeFromString recover a DCType. IsByteArrayDCHeader checks a received buffer by its length
 * and its first two bytes.
 */
using System;

namespace Welronix.Remote.DirectConnect
{
    // ====================================
    // ===== Direct Connect Header Rev2 ===
    // ====================================
    public struct DCHeader
    {
        public UInt32 Type; // DCType type
        public UInt32 Flags;
        public Guid Key;

        public override string ToString()
        {
            return String.Format("{0} type={1} flags={2}", Key.ToString(), Type.ToString(), Flags.ToString());
        }
    }

    public class DC
    {
        public const UInt16 HEADER_SIGNATURE = 0xDCAA;
        /// <summary>
        /// Type and Flags at 4 bytes each, plus the 16-byte Guid, add up to this size.
        /// </summary>
        public const int HEADER_SIZE = 24;

        /// <summary>
        /// This is static class DC
        /// </summary>
        private DC()
        {
        }

        public static DCHeader CreateHeader(DCType dcType, uint flags, Guid key)
        {
            DCHeader hdr;

            // Example: a DCType whose value is 3 gives 0x0003DCAA, with the signature in bits 0–15
            // and the type starting at bit 16.
            hdr.Type = ((UInt32)HEADER_SIGNATURE | ((UInt32)dcType) << 16);
            hdr.Flags = flags;
            hdr.Key = key;

            return hdr;
        }

        public static DCType GetTypeFromHeader(DCHeader header)
        {
            DCType dcType = DCType.Unknown;

            // Only bits 16–23 are read, so 0x0003DCAA yields 3.
            UInt16 uType = (UInt16)((header.Type >> 16) & 0xFF);
            try
            {
                dcType = (DCType)uType;
            }
            catch (Exception) { }  // invalid DCType

            return dcType;
        }

        public static DCType GetTypeFromString(string type)
        {
            DCType dcType = DCType.Unknown;

            if (type != null)
            {
                try
                {
                    dcType = (DCType)Enum.Parse(typeof(DCType), type, true);
                }
                catch (Exception) { }   // invalid type
            }

            return dcType;
        }

        public static bool IsByteArrayDCHeader(byte[] buffer, int length)
        {
            if (length != HEADER_SIZE) 
                return false;

            // The first two bytes form a little-endian 16-bit value, with byte 0 as the low byte.
            UInt16 sign = (UInt16)((buffer[0] & 0xFF) | (buffer[1] << 8));
            if (sign != DC.HEADER_SIGNATURE) 
                return false;

            return true;
        }
    }
}
