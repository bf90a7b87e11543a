/*
 * Reduces a string to one 64-bit value taken from its SHA-256 digest, offered in unsigned and
 * signed form.
 */
using System;

namespace Welronix.Checksum
{
	public sealed class Sha256
	{
		public static ulong GetUInt64HashCode(string strText)
		{
			ulong hashCode = 0;
			// Null or empty input skips hashing and returns 0.
			if (!string.IsNullOrEmpty(strText))
			{
				// Unicode representation for hashing, since character
				// representation can be ambiguous.
				byte[] bytValue = System.Text.Encoding.Unicode.GetBytes(strText);

				var Sha256 = new System.Security.Cryptography.SHA256Managed();
				byte[] hash = Sha256.ComputeHash(bytValue);

				// 256 / 4 = 64; now summarize...
				ulong hash1 = BitConverter.ToUInt64(hash, 0);
				ulong hash2 = BitConverter.ToUInt64(hash, 8);
				ulong hash3 = BitConverter.ToUInt64(hash, 24);

				// XORs three of the digest's four 8-byte words, at byte offsets 0, 8 and 24; bytes
				// 16 to 23 do not affect the result.
				hashCode = hash1 ^ hash2 ^ hash3;
			}

			return hashCode;
		}

		public static long GetUInt64HashCodeAsInt64(string strText)
		{
			long hashCode = 0;
			if (!string.IsNullOrEmpty(strText))
			{
				// Unicode representation for hashing, since character
				// representation can be ambiguous.
				byte[] bytValue = System.Text.Encoding.Unicode.GetBytes(strText);

				var Sha256 = new System.Security.Cryptography.SHA256Managed();
				byte[] hash = Sha256.ComputeHash(bytValue);

				// 256 / 4 = 64; now summarize...
				long hash1 = BitConverter.ToInt64(hash, 0);
				long hash2 = BitConverter.ToInt64(hash, 8);
				long hash3 = BitConverter.ToInt64(hash, 24);

				// Reads the same words as the unsigned version; XOR works on bit patterns, so this
				// equals that result reinterpreted as long.
				hashCode = hash1 ^ hash2 ^ hash3;
			}

			return hashCode;
		}
	}
}
