using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Welronix.Util
{
	/// <summary>
	/// String helpers, callable statically or as extension methods.
	/// </summary>
	public static class StringUtil
	{
		public static readonly char[] COMMON_SPLIT_CHARS = new char[] { ',', ';', ' ', '|', '#' };

		/// <summary>
		/// "" for null.
		/// </summary>
		public static string NotNull(this string s)
		{
			return s ?? "";
		}

		public static bool HasContent(this string s)
		{
			return !string.IsNullOrEmpty(s);
		}

		public static bool HasContent(ICollection c)
		{
			return c != null && c.Count > 0;
		}

		/// <summary>
		/// A new unique id.
		/// </summary>
		public static string GuidToString()
		{
			return GuidToString(Guid.NewGuid());
		}

		public static string GuidToString(this Guid g)
		{
			return g.ToString("D");
		}

		public static string ToString<T>(this IEnumerable<T> list, char separator)
		{
			return ToString(list, separator.ToString(), "");
		}

		public static string ToString<T>(this IEnumerable<T> list, string separator)
		{
			return ToString(list, separator, "");
		}

		/// <summary>
		/// Joins the items with the separator; def when the list is null or empty.
		/// </summary>
		public static string ToString<T>(this IEnumerable<T> list, string separator, string def)
		{
			if (list == null || !list.Any())
				return def;
			return string.Join(separator, list);
		}

		public static bool IsEqual(this string a, string b)
		{
			return IsEqual(a, b, false);
		}

		public static bool IsEqual(this string a, string b, bool ignoreCase)
		{
			return string.Equals(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
		}

		/// <summary>
		/// True when s equals one of the entries.
		/// </summary>
		public static bool IsInList(this string s, IEnumerable<string> list, bool ignoreCase)
		{
			return list != null && list.Any(e => IsEqual(s, e, ignoreCase));
		}

		public static bool IsInList(char c, char[] list)
		{
			return list != null && System.Array.IndexOf(list, c) >= 0;
		}

		/// <summary>
		/// True when s contains one of the entries.
		/// </summary>
		public static bool IsContainedInList(this string s, string[] list)
		{
			return s != null && list != null && list.Any(e => !string.IsNullOrEmpty(e) && s.Contains(e));
		}

		/// <summary>
		/// True when every character from start on is a digit (and there is at least one).
		/// </summary>
		public static bool IsDigits(this string s, int start)
		{
			if (s == null || start >= s.Length)
				return false;
			for (int i = start; i < s.Length; i++)
				if (!char.IsDigit(s[i]))
					return false;
			return true;
		}

		/// <summary>
		/// Equality where null and "" are the same.
		/// </summary>
		public static bool Compare(string a, string b)
		{
			return NotNull(a) == NotNull(b);
		}

		public static bool Contains(string s, string sub, bool caseSensitive)
		{
			if (s == null || sub == null)
				return false;
			return s.IndexOf(sub, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
		}

		private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

		/// <summary>
		/// True when s is not empty and can name a file: no invalid file name characters, no path
		/// separators unless allowPath, no wildcards unless allowWildcards.
		/// </summary>
		public static bool IsValidStorageString(string s, bool allowPath, bool allowWildcards)
		{
			if (string.IsNullOrEmpty(s) || s.Trim().Length == 0)
				return false;
			foreach (char c in s)
			{
				if (c == '/' || c == '\\')
				{
					if (!allowPath) return false;
				}
				else if (c == '*' || c == '?')
				{
					if (!allowWildcards) return false;
				}
				else if (c < 32 || "<>:\"|".IndexOf(c) >= 0 || System.Array.IndexOf(InvalidFileNameChars, c) >= 0)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Removes every occurrence of c.
		/// </summary>
		public static string Trim(string s, char c)
		{
			return s == null ? null : s.Replace(c.ToString(), "");
		}

		public static string Format(string format, params object[] args)
		{
			return string.Format(format, args);
		}

		public static string FormatWith(this string format, params object[] args)
		{
			return string.Format(format, args);
		}

		public static string ToCompactDateString(DateTime d)
		{
			return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		}

		public static string ToCompactTimeString(DateTime d)
		{
			return d.ToString("HHmmss", CultureInfo.InvariantCulture);
		}

		public static string ToCompactDateTimeString(this DateTime d)
		{
			return d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Also used in file names, so it holds no ':'.
		/// </summary>
		public static string ToDateTimeString(DateTime d)
		{
			return d.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
		}

		public static string ToDateTimeString(long fileTime)
		{
			return ToDateTimeString(DateTime.FromFileTime(fileTime));
		}

		public static string ToDateString(long fileTime)
		{
			return DateTime.FromFileTime(fileTime).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		public static string ToHexString(byte[] b)
		{
			return Codec.HexStringFromBinary(b);
		}

		/// <summary>
		/// E.g. 1536 gives "1.5 KB".
		/// </summary>
		public static string ToReadableSize(this long bytes)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			double size = bytes;
			int unit = 0;
			while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
			{
				size /= 1024;
				unit++;
			}
			return size.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
		}

		/// <summary>
		/// E.g. "1d 2h 3m 4s"; milliseconds are added when showMilliseconds is set.
		/// </summary>
		public static string ToReadableTimeDiff(TimeSpan ts, bool showMilliseconds)
		{
			StringBuilder sb = new StringBuilder();
			if (ts.Days != 0) sb.Append(ts.Days).Append("d ");
			if (ts.Hours != 0 || sb.Length > 0) sb.Append(ts.Hours).Append("h ");
			if (ts.Minutes != 0 || sb.Length > 0) sb.Append(ts.Minutes).Append("m ");
			sb.Append(ts.Seconds).Append('s');
			if (showMilliseconds) sb.Append(' ').Append(ts.Milliseconds).Append("ms");
			return sb.ToString();
		}
	}
}
