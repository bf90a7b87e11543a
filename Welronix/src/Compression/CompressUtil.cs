using System;
using System.IO;
using System.IO.Compression;

namespace Welronix.Compression
{
	/// <summary>
	/// Deflate compression of whole buffers.
	/// </summary>
	public static class CompressUtil
	{
		public static byte[] Compress(byte[] data)
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
					deflate.Write(data, 0, data.Length);
				return output.ToArray();
			}
		}

		/// <summary>
		/// Null when the data is not valid deflate data.
		/// </summary>
		public static byte[] Decompress(byte[] data)
		{
			try
			{
				using (MemoryStream output = new MemoryStream())
				{
					using (DeflateStream inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
						inflate.CopyTo(output);
					return output.ToArray();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
