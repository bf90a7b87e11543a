/*
 * Builds PINs of digits and uppercase letters from a cryptographic generator, drawing again
 * whenever a character would be I, 1, O or 0.
 */
using System;
using System.Security.Cryptography;

namespace Welronix.Util
{
    public class PinUtil
    {
        public static String CreatePin(int numchars)
        {
            String pin = "";
            for (int i = 0; i < numchars; i++)
            {
                // Seeding c with the rejected 'I' forces the loop below to draw at least once.
                char c = 'I';
                while (c == 'I' || c == '1' || c == 'O' || c == '0')
                {
                    // NextRandom(35) yields 0 to 34, so 10 to 34 map to 'A' through 'Y' and 'Z' is
                    // never produced.
                    int randValue = NextRandom(35);
                    if (randValue < 10)
                    {
                        c = (char)('0' + randValue);
                    }
                    else
                        c = (char)('A' + (randValue - 10));
                }
                pin += c;
            }
            return pin;
        }

        private static int NextRandom(int maxValue)
        {
            byte[] buffer = new byte[4];
            lock (rnd)
            {
                rnd.GetBytes(buffer);
            }
            // The unsigned modulo keeps results in 0 to maxValue-1.
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxValue);
        }

        private static RandomNumberGenerator rnd = RandomNumberGenerator.Create();
    }
}
