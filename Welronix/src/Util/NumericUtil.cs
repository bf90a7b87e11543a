using System;
using System.Collections.Generic;
using System.Globalization;

namespace Welronix.Util
{
    public class NumericUtil
    {
        // see if (number) can be divided by (d)
        public static bool IsDivisibleBy(int number, int d)
        {
            while (number > 0)
                number = number - d;
            while (number < 0)
                number = number + d;
            return (number == 0) ? true : false;
        }


        /// <summary>
        /// Counters keyed by lower-cased name. The dictionary is static, so its values exist per
        /// AppDomain and start again on every run.
        /// </summary>
        static Dictionary<string, SafeLong> nextValue = new Dictionary<string, SafeLong>();

        /// <summary>
        /// Function to get a unique id, shared by all threads on the system
        /// </summary>
        /// <returns>A globally unique id, increasing by 1 every time this function is called</returns> 
        public static long getUniqueId()
        {
            return getNextValue("{0FFD61CFC4F14d85A831EDA96E4B90C8", 1);
        }

        /// <summary>
        /// The first call for a name returns firstValue and stores the counter. Later calls return
        /// what SafeLong.Increment gives. Names differing only in case share one counter.
        /// </summary>
        public static long getNextValue(string name, long firstValue)
        {
            // The check-then-add is done under one lock, so two threads asking for a new name
            // cannot both add it.
            lock (nextValue)
            {
                SafeLong sl;
                if (nextValue.TryGetValue(name.ToLower(), out sl))
                {
                    return sl.Increment();
                }
                else
                {
                    nextValue.Add(name.ToLower(), new SafeLong(firstValue));
                    return firstValue;
                }
            }
        }

        /// <summary>
        /// A tick is 100 ns, so there are 10,000,000 per second. Example: 25,000,000 ticks is 2.5
        /// seconds.
        /// </summary>
        public static double TicksToSecond(long ticks)
        {
            return ((double)ticks) / 10000000;
        }

        public static long ParseInt64(string s, long defaultValue)
        {
            long s2;
            // TryParse uses the current culture and NumberStyles.Integer. Null, empty, overflowing
            // or non-numeric text all give defaultValue.
            if (StringUtil.HasContent(s) && Int64.TryParse(s, out s2))
            {
                return s2;
            }

            return defaultValue;
        }

        public static int ParseInt32(string s, int defaultValue)
        {
            int s2;
            if (StringUtil.HasContent(s) && Int32.TryParse(s, out s2))
            {
                return s2;
            }

            return defaultValue;
        }

        public static uint ParseUInt32(string s, uint defaultValue)
        {
            uint s2;
            if (StringUtil.HasContent(s) && UInt32.TryParse(s, out s2))
            {
                return s2;
            }

            return defaultValue;
        }

        /// <summary>
        /// Parse an unsigned value from a string. Allow hex numbers if the string is prepended with 0x.
        /// </summary>
        /// <param name="number">Number to parse. Can be either decimal or hex.</param>
        /// <param name="defaultValue">Default value in case the number cannot be parsed</param>
        /// <param name="allowHex">Specify whether hex numbers are allowed</param>
        public static uint ParseUInt32(string number, uint defaultValue, bool allowHex)
        {
            try
            {
                // Only a lower-case "0x" prefix is seen as hex. For example, "0x1F" gives 31. With
                // allowHex false, "0x10" fails to parse and gives defaultValue.
                if (number.StartsWith("0x") && allowHex)
                {
                    return uint.Parse(number.Substring(2), NumberStyles.HexNumber);
                }
                else
                {
                    return uint.Parse(number, NumberStyles.Integer);
                }
            }
            catch (Exception) { }

            return defaultValue;
        }
    }
}
