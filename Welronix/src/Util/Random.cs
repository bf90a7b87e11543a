/*
 * Static wrappers over one System.Random seeded with the current millisecond (0 to 999), turning
 * eight random bytes into signed or unsigned 64-bit values.
 */
using System;

namespace Welronix.Util
{
    public class Random
    {
        public static Int64 GetNextInt64()
        {
            byte[] b = new byte[8];

            rnd.NextBytes(b);
            return BitConverter.ToInt64(b, 0);

        }

        public static UInt64 GetNextUInt64()
        {
            byte[] b = new byte[8];

            rnd.NextBytes(b);
            return BitConverter.ToUInt64(b, 0);
        }

        public static int GetNextInt()
        {
            return rnd.Next();
        }

        /// <summary>
        /// max is exclusive.
        /// </summary>
        public static int GetNextInt(int min, int max)
        {
            return rnd.Next(min, max);
        }

        private static System.Random rnd = new System.Random(DateTime.Now.Millisecond);
    }

}
