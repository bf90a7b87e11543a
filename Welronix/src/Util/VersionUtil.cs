using System;
using System.Text;

namespace Welronix.Util
{
	public class VersionUtil
	{
		[Flags]
		public enum VersionOption
		{
			Major = 1,
			Minor = 2,
			Build = 4,
			Revivsion = 8,
			Default = Major | Minor | Build,
			ReleaseCandidate = Major | Minor | Build,
			All = Major | Minor | Build | Revivsion
		}
		
		/// <summary>
		/// Compares two version, it will consider missing entries as zero. 
		/// Returns less than zero if 'ver1' is less than 'ver2'
		/// Returns greater than zeroif 'ver1' is greater than 'ver2'
		/// Returns zero if they are equal
		/// </summary>
		public static int Compare(string ver1, string ver2, VersionOption op=VersionOption.Default)
		{
			// System.Version needs at least major.minor; an absent build or revision reads as -1,
			// so "1.2" is less than "1.2.0".
			System.Version v1 = System.Version.Parse(ver1);
			System.Version v2 = System.Version.Parse(ver2);

			// Parts are compared in order, major first, and the first differing part decides;
			// parts left out of op are ignored.
			if ((op & VersionOption.Major) > 0)
			{
				if (v1.Major != v2.Major)
					return v1.Major.CompareTo(v2.Major);
			}

			if ((op & VersionOption.Minor) > 0)
			{
				if (v1.Minor != v2.Minor)
					return v1.Minor.CompareTo(v2.Minor);
			}

			if ((op & VersionOption.Build) > 0)
			{
				if (v1.Build != v2.Build)
					return v1.Build.CompareTo(v2.Build);
			}

			if ((op & VersionOption.Revivsion) > 0)
			{
				if (v1.Revision != v2.Revision)
					return v1.Revision.CompareTo(v2.Revision);
			}

			return 0;
		}

		public static string ToString(System.Version v, VersionOption op=VersionOption.All)
		{
			StringBuilder sb = new StringBuilder();

			// The dots are added only between the parts that are included, so Major|Build on 1.2.3
			// gives "1.3".
			if ((op & VersionOption.Major) > 0)
				sb.Append(v.Major);
			if ((op & VersionOption.Minor) > 0)
			{
				if (sb.Length > 0)
					sb.Append(".");
				
				sb.Append(v.Minor);
			}
			if ((op & VersionOption.Build) > 0)
			{
				if (sb.Length > 0)
					sb.Append(".");
				
				sb.Append(v.Build);
			}
			if ((op & VersionOption.Revivsion) > 0)
			{
				if (sb.Length > 0)
					sb.Append(".");
				
				sb.Append(v.Revision);
			}
			
			return sb.ToString();
		}
	}
}
