using System.Text;

namespace Welronix.Checksum
{
	/// <summary>
	/// Standard CRC-32 (reflected polynomial 0xEDB88320, initial value and final xor 0xFFFFFFFF).
	/// </summary>
	public static class Crc32
	{
		private static readonly uint[] table = CreateTable();

		private static uint[] CreateTable()
		{
			uint[] t = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint c = i;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[i] = c;
			}
			return t;
		}

		public static uint GetBytesCRC32(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
				crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFF;
		}

		public static uint GetStringCRC32(string s, Encoding e)
		{
			return GetBytesCRC32(e.GetBytes(s));
		}
	}
}
