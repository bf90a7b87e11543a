/*
 * Compares one string with another by a MatchType. Only equal ignores case, and any MatchType
 * without a case here returns false.
 */
using System;

namespace Welronix.Remote
{
    public class Match
    {
        public static bool Test(String source, String test, MatchType mt)
        {
            switch (mt)
            {
                // source must not be null, since every case calls a method on it.
                case MatchType.equal_cs: return source.Equals(test);
                case MatchType.equal: return source.Equals(test, StringComparison.CurrentCultureIgnoreCase);
                case MatchType.notequal: return !source.Equals(test);
                case MatchType.startswith: return source.StartsWith(test);
                case MatchType.contains: return source.Contains(test);
                case MatchType.endswith: return source.EndsWith(test);
            }

            return false;
        }
    }
}
