/*
 * Defines the on-disk binary layout of the archive format and the helpers that move values between
 * that layout and .NET types. Three packed structs (the archive header, the node header and the
 * file node header) each serialize with BinaryWriter and parse back with BinaryReader in the same
 * field order, so each GetBytes and FromBytes pair must change together. Static helpers build a
 * header with default values, check the tag bytes, split DateTime ticks into two 32-bit halves and
 * join them back, and translate between FileAttributes and the archive's own attribute bits. The
 * fixed-size tag and description blocks are reached through unsafe pointers to their first byte.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace Welronix.Archive
{
	internal class ArchiveInternal
	{
		// Archive constants

		public static Byte[] ARCHIVE_TAG = new Byte[] { 82, 86, 76, 65 };
		/// <summary>
		/// GetArchiveHeader writes this into every header it builds, but VerifyArchiveHeader never
		/// compares it, so only the tag decides whether a header is accepted.
		/// </summary>
		public const Int32 ARCHIVE_VERSION = 0x0001;

		/// <summary>
		/// The ARCHIVE_FLAG values are bit flags for ArchiveHeader.flags, and GetArchiveHeader sets
		/// none of them. The ARCHIVE_OS values are ordinal identifiers for ArchiveHeader.os, and
		/// GetArchiveHeader always writes the Windows value.
		/// </summary>
		public const Int32 ARCHIVE_FLAG_NONE          = 0x0000;
		public const Int32 ARCHIVE_FLAG_COMPRESSED    = 0x0001;
		public const Int32 ARCHIVE_FLAG_ENCRYPTED     = 0x0002;
		public const Int32 ARCHIVE_OS_UNKNOWN         = 0x0000;
		public const Int32 ARCHIVE_OS_WINDOWS         = 0x0001;
		public const Int32 ARCHIVE_OS_WINDOWS_CE      = 0x0002;
		public const Int32 ARCHIVE_OS_SYMBIAN         = 0x0003;
		public const Int32 ARCHIVE_OS_ANDROID         = 0x0004;
		public const Int32 ARCHIVE_OS_IOS             = 0x0005;

		// Result codes

		public const Int32 RA_OK = 0x00;
		/// <summary>
		/// Zero means success and every failure code is negative. CheckLockedStream returns these
		/// codes, and VerifyContext casts any non-OK value to ArchiveResult, except RA_EOF, which
		/// it treats as a plain end of data rather than an error.
		/// </summary>
		public const Int32 RA_ERROR = -1;
		public const Int32 RA_NOTFOUND = -2;
		public const Int32 RA_EOF = -3;
		public const Int32 RA_NOTIMPL = -4;
		public const Int32 RA_ACCESS_DENIED = -5;
		public const Int32 RA_INVALID_ARCHIVE = -6;
		public const Int32 RA_ARCHIVE_FULL = -7;
		public const UInt32 RA_E_EXCHANGE_OWNED = 0x80830500;

		// Stream buffer size (must be greater than header sizes)

		public const Int32 ARCHIVE_READ_BUFFER = 51200;
		public const Int32 ARCHIVE_WRITE_BUFFER = 8192;
		public const Int32 ARCHIVE_DESCRIPTION_LEN = 128;
		/// <summary>
		/// This also sizes the scratch buffer in ArchiveHeader.FromBytes, where the largest chunk
		/// read is the 128-byte description.
		/// </summary>
		public const Int32 NODE_NAME_LEN = 256;

		// Node types

		public const Int32 NODE_TYPE_ANY = 0;
		public const Int32 NODE_TYPE_FOLDER = 1;
		public const Int32 NODE_TYPE_STREAM = 2;
		public const Int32 NODE_TYPE_FILE = 3;

		// Node attributes

		public const Int32 NODE_FLAG_NONE       = 0x00;
		/// <summary>
		/// ArchiveNode.Write sets these flags. HASCHILDREN is set when the node has a first child,
		/// LAST when it has no next sibling, and NOCONTENT when the target stream excludes content.
		/// </summary>
		public const Int32 NODE_FLAG_HASCHILDREN= 0x01;
		public const Int32 NODE_FLAG_LAST       = 0x02;
		public const Int32 NODE_FLAG_NOCONTENT  = 0x04;

		// File node attributes

		public const Int32 FILE_NODE_ATTR_NORMAL    = 0x00;
		/// <summary>
		/// These are the archive-side attribute bits. GetFileNodeHeader maps each one from the
		/// matching FileAttributes flag, and FileAttributesFromFileNodeHeader maps all of them back
		/// except DIRECTORY.
		/// </summary>
		public const Int32 FILE_NODE_ATTR_READONLY  = 0x01;
		public const Int32 FILE_NODE_ATTR_HIDDEN    = 0x02;
		public const Int32 FILE_NODE_ATTR_SYSTEM    = 0x04;
		public const Int32 FILE_NODE_ATTR_DIRECTORY = 0x08;
		public const Int32 FILE_NODE_ATTR_ARCHIVE   = 0x10;
		public const Int32 FILE_NODE_ATTR_ENCRYPTED = 0x20;
		public const Int32 FILE_NODE_ATTR_COMPRESSED= 0x40;

		/// <summary>
		/// The constructor is private so that the class only holds constants, nested structs and
		/// static helpers.
		/// </summary>
		private ArchiveInternal()
		{
		}

		// Archive header format

		/// <summary>
		/// Attention: Do NOT change the sizes of any fields in this structure. Ever.
		/// </summary>
		/// <remarks>
		/// sizeof(ArchiveHeader) = 160 Bytes
		/// </remarks>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct ArchiveHeader
		{
			/// <summary>
			/// This is a 128-byte block with a single declared byte. Code takes the address of
			/// fixedBuffer and indexes past it through a pointer to reach all
			/// ARCHIVE_DESCRIPTION_LEN bytes.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Size = ARCHIVE_DESCRIPTION_LEN)]
#pragma warning disable 169
			public unsafe struct bs { public byte fixedBuffer; }
#pragma warning restore 169

			/// <summary>
			/// The tag uses the same technique, sized at 4 bytes to match ARCHIVE_TAG.Length.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Size = 4)]
#pragma warning disable 169
			public unsafe struct br { public byte fixedBuffer; }
#pragma warning restore 169

			/// <summary>
			/// With Pack = 1 the fields total 4+4+4+4+2+2+4+4+4+128 = 160 bytes, which is what Size
			/// reports and what GetBytes emits.
			/// </summary>
			public br tag;
			public UInt32 version;
			public UInt32 flags;							
			public UInt32 os;
			public UInt16 osVersionMajor;
			public UInt16 osVersionMinor;
			/// <summary>
			/// These are the low and high 32 bits of the creation time's ticks, as written by
			/// SetArchiveHeaderTimestamp.
			/// </summary>
			public UInt32 createdDateLo;
			public UInt32 createdDateHi;
			public UInt32 checksum;
			public bs description;

			/// <summary>
			/// The struct is serialized field by field rather than copied as raw memory, so the
			/// byte order is fixed to BinaryWriter's little-endian. The tag and description blocks
			/// are first copied out through a pinned pointer into temp and then written raw.
			/// </summary>
			public unsafe byte[] GetBytes()
			{
				MemoryStream writer = new MemoryStream();
				BinaryWriter br = new BinaryWriter(writer);
				byte[] temp = new byte[ARCHIVE_DESCRIPTION_LEN];

				fixed (byte* pByte = &this.tag.fixedBuffer)			// Get a byte pointer.
				{
					Marshal.Copy(new IntPtr(pByte), temp, 0, ARCHIVE_TAG.Length);
					writer.Write(temp, 0, ARCHIVE_TAG.Length);
				}
				br.Write(this.version);
				br.Write(this.flags);
				br.Write(this.os);
				br.Write(this.osVersionMajor);
				br.Write(this.osVersionMinor);
				br.Write(this.createdDateLo);
				br.Write(this.createdDateHi);
				br.Write(this.checksum);
				fixed (byte* pByte = &this.description.fixedBuffer)			// Get a byte pointer.
				{
					Marshal.Copy(new IntPtr(pByte), temp, 0, ARCHIVE_DESCRIPTION_LEN);
					writer.Write(temp, 0, ARCHIVE_DESCRIPTION_LEN);
				}

				return writer.ToArray();
			}

			/// <summary>
			/// This parses the layout that GetBytes produces, reading the fields in the same order.
			/// The buffer needs at least Size bytes, because BinaryReader throws
			/// EndOfStreamException when a numeric field runs past the end.
			/// </summary>
			public unsafe static ArchiveHeader FromBytes(byte[] buffer)
			{
				ArchiveHeader h = new ArchiveHeader();

				MemoryStream reader = new MemoryStream(buffer, false);
				BinaryReader br = new BinaryReader(reader);
				// The same array is reused for the 4-byte tag and the 128-byte description, and
				// its length covers either one.
				byte[] temp = new byte[NODE_NAME_LEN];

				reader.Read(temp, 0, ARCHIVE_TAG.Length);
				Marshal.Copy(temp, 0, new IntPtr(&h.tag.fixedBuffer), ARCHIVE_TAG.Length);
				h.version = br.ReadUInt32();
				h.flags = br.ReadUInt32();
				h.os = br.ReadUInt32();
				h.osVersionMajor = br.ReadUInt16();
				h.osVersionMinor = br.ReadUInt16();
				h.createdDateLo = br.ReadUInt32();
				h.createdDateHi = br.ReadUInt32();
				h.checksum = br.ReadUInt32();
				reader.Read(temp, 0, ARCHIVE_DESCRIPTION_LEN);
				Marshal.Copy(temp, 0, new IntPtr(&h.description.fixedBuffer), ARCHIVE_DESCRIPTION_LEN);

				return h;
			}

			/// <summary>
			/// The size is measured from the marshalled layout, which gives the 160 bytes noted
			/// above.
			/// </summary>
			public static Int32 Size { get { return Marshal.SizeOf(new ArchiveHeader()); } }
		}

		// Node header format

		/// <summary>
		/// Attention: Do NOT change the sizes of any fields in this structure. Ever.
		/// </summary>
		/// <remarks>
		/// sizeof(NodeHeader) = 8 Bytes
		/// </remarks>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct NodeHeader
		{
			/// <summary>
			/// The fields total 2 + 2 + 4 = 8 bytes, matching the hard-coded Size below, and
			/// GetBytes writes them in this order.
			/// </summary>
			public UInt16 type;
			public UInt16 nameLength;
			public UInt32 flags;

			public byte[] GetBytes()
			{
				MemoryStream writer = new MemoryStream();
				BinaryWriter br = new BinaryWriter(writer);

				br.Write(this.type);
				br.Write(this.nameLength);
				br.Write(this.flags);

				return writer.ToArray();
			}

			public static NodeHeader FromBytes(byte[] buffer)
			{
				NodeHeader h = new NodeHeader();
				MemoryStream reader = new MemoryStream(buffer, false);
				BinaryReader br = new BinaryReader(reader);

				h.type = br.ReadUInt16();
				h.nameLength = br.ReadUInt16();
				h.flags = br.ReadUInt32();

				return h;
			}

			/// <summary>
			/// This value is hard-coded rather than measured, so it must be kept equal to what
			/// GetBytes writes.
			/// </summary>
			public static Int32 Size { get { return 8; } }
		}

		// File node header

		/// <summary>
		/// Attention: Do NOT change the sizes of any fields in this structure. Ever.
		/// </summary>
		/// <remarks>
		/// sizeof(FileNodeHeader) = 20 Bytes
		/// </remarks>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct FileNodeHeader
		{
			/// <summary>
			/// The size field is only 32 bits, so a file length larger than UInt32.MaxValue cannot
			/// be represented and is rejected in GetFileNodeHeader.
			/// </summary>
			public UInt32 size;
			/// <summary>
			/// This holds archive attribute bits (FILE_NODE_ATTR_*), not raw FileAttributes values.
			/// </summary>
			public UInt32 attributes;
			/// <summary>
			/// These are the low and high halves of the modification time in ticks, which
			/// GetDateTimeFromLongLong joins back together.
			/// </summary>
			public UInt32 modifiedDateLo;
			public UInt32 modifiedDateHi;
			/// <summary>
			/// GetFileNodeHeader always stores 0 here, and FileNodeInfo exposes whatever value was
			/// read.
			/// </summary>
			public UInt32 checksum;

			public byte[] GetBytes()
			{
				MemoryStream writer = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(writer);

				bw.Write(this.size);
				bw.Write(this.attributes);
				bw.Write(this.modifiedDateLo);
				bw.Write(this.modifiedDateHi);
				bw.Write(this.checksum);

				return writer.ToArray();
			}

			public static FileNodeHeader FromBytes(byte[] buffer)
			{
				FileNodeHeader h = new FileNodeHeader();

				MemoryStream reader = new MemoryStream(buffer, false);
				BinaryReader br = new BinaryReader(reader);

				h.size = br.ReadUInt32();
				h.attributes = br.ReadUInt32();
				h.modifiedDateLo = br.ReadUInt32();
				h.modifiedDateHi = br.ReadUInt32();
				h.checksum = br.ReadUInt32();

				return h;
			}

			/// <summary>
			/// Five 32-bit fields give 5 × 4 = 20 bytes.
			/// </summary>
			public static Int32 Size { get { return 20; } }
		}

		// Private methods

		/// <summary>
		/// Perform a sanity-check of the archive header: inspect the magic and other values to see if 
		/// this is likely a valid RevExchange archive.
		/// </summary>
		/// <param name="header">An ArchiveHeader</param>
		/// <returns>True if the archive is valid, otherwise false.</returns>
		internal unsafe static bool VerifyArchiveHeader(ArchiveHeader header)
		{
			// Only the tag bytes are compared, so any header whose first bytes equal ARCHIVE_TAG
			// passes, whatever its version, flags, OS or checksum.
			for (int i = 0; i < ArchiveInternal.ARCHIVE_TAG.Length; i++)
			{
				if (((byte*)&header.tag.fixedBuffer)[i] != ArchiveInternal.ARCHIVE_TAG[i])
					return false;
			}

			return true;
		}

		/// <summary>
		/// Gets an initial archive header, initialized with reasonable values.
		/// </summary>
		/// <returns>An ArchiveHeader</returns>
		internal unsafe static ArchiveHeader GetArchiveHeader()
		{
			ArchiveHeader header = new ArchiveHeader();
			// The version comes from the running OS, and the UInt16 casts below keep only the low
			// 16 bits of each component.
			Version version = Environment.OSVersion.Version;

			for (int i = 0; i < ARCHIVE_TAG.Length; i++)
				((byte*)&header.tag.fixedBuffer)[i] = ARCHIVE_TAG[i];

			header.version = ARCHIVE_VERSION;
			header.os = ARCHIVE_OS_WINDOWS;
			header.flags = ARCHIVE_FLAG_NONE;
			header.osVersionMajor = (UInt16)version.Major;						
			header.osVersionMinor = (UInt16)version.Minor;
			header.checksum = 0;

			// A default DateTime has 0 ticks, so both created-date halves stay 0 until the caller
			// sets a real time.
			SetArchiveHeaderTimestamp(ref header, new DateTime());
			SetArchiveHeaderDescription(ref header, "");

			return header;
		}

		/// <summary>
		/// Creates a new FileNodeHeader based upon the supplied DateTime, FileAttributes and size.
		/// </summary>
		/// <returns>A FileNodeHeader</returns>
		internal static ArchiveInternal.FileNodeHeader GetFileNodeHeader(FileAttributes fileAttributes, 
			DateTime modified, long size)
		{
			ArchiveInternal.FileNodeHeader fileHeader = new FileNodeHeader();
			long modifiedDate = modified.Ticks;

			UInt32 attributes = 0;

			fileHeader.checksum = 0;
			// The size field holds only 32 bits, so a length of 4 GiB or more throws an
			// OverflowException instead of being stored wrapped.
			fileHeader.size = checked((UInt32)size);
			// The ticks are split into two 32-bit halves. For example, ticks of 0x100000005 give
			// modifiedDateLo = 5 and modifiedDateHi = 1.
			fileHeader.modifiedDateLo = (UInt32)(modifiedDate & 0xFFFFFFFF);
			fileHeader.modifiedDateHi = (UInt32)((modifiedDate >> 32) & 0xFFFFFFFF);

			// Mask our own fileNodeHeader.attributes from NET FileAttributes
			if (((Int32)fileAttributes & (Int32)FileAttributes.Encrypted) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_ENCRYPTED;
			if (((Int32)fileAttributes & (Int32)FileAttributes.Compressed) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_COMPRESSED;
			if (((Int32)fileAttributes & (Int32)FileAttributes.Archive) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_ARCHIVE;
			if (((Int32)fileAttributes & (Int32)FileAttributes.Directory) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_DIRECTORY;
			if (((Int32)fileAttributes & (Int32)FileAttributes.Hidden) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_HIDDEN;
			if (((Int32)fileAttributes & (Int32)FileAttributes.ReadOnly) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_READONLY;
			if (((Int32)fileAttributes & (Int32)FileAttributes.System) > 0)
				attributes |= (UInt32)FILE_NODE_ATTR_SYSTEM;

			// Each .NET flag is tested separately, so ReadOnly | Hidden becomes 0x01 | 0x02 =
			// 0x03. .NET flags with no branch above, such as Normal or Temporary, are dropped.
			fileHeader.attributes = attributes;

			return fileHeader;
		}

		/// <summary>
		/// This overload rebuilds a header from a FileNodeInfo whose attributes have already gone
		/// through the reverse mapping, so the DIRECTORY bit does not survive the round trip.
		/// </summary>
		internal static ArchiveInternal.FileNodeHeader GetFileNodeHeader(FileNodeInfo fileNodeInfo)
		{
			return GetFileNodeHeader(fileNodeInfo.Attributes, fileNodeInfo.Modified, fileNodeInfo.Size);
		}
		
		/// <summary>
		/// This overload reads the attributes, the UTC last-write time and the length from the file
		/// on disk. A length of 4 GiB or more throws from the checked cast.
		/// </summary>
		internal static ArchiveInternal.FileNodeHeader GetFileNodeHeader(String fileNamePath)
		{
			FileInfo f = new FileInfo(fileNamePath);

			return GetFileNodeHeader(f.Attributes, f.LastWriteTimeUtc, f.Length);
		}

		/// <summary>
		/// This applies a stored header back to a file on disk, setting the attributes first and
		/// then the UTC last-write time. Every exception is swallowed, so a failure leaves the file
		/// with whatever attributes and time it already had.
		/// </summary>
		internal static void SetFileNodeHeader(String fileNamePath, ArchiveInternal.FileNodeHeader header)
		{
			try
			{
				FileAttributes attributes = FileAttributesFromFileNodeHeader(header);

				// Normal means the header carried no archive bits, so the file keeps the
				// attributes it was created with.
				if (attributes != FileAttributes.Normal)
					File.SetAttributes(fileNamePath, attributes);

				File.SetLastWriteTimeUtc(fileNamePath, GetDateTimeFromLongLong(header.modifiedDateLo, header.modifiedDateHi));
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Creates a new FileAttributes value based upon an 32-bit integer representing the file's attributes.
		/// </summary>
		/// <param name="header"></param>
		/// <returns>A FileAttributes value</returns>
		internal static FileAttributes FileAttributesFromFileNodeHeader(ArchiveInternal.FileNodeHeader header)
		{
			// The method starts from Normal and ORs in one flag for each archive bit. A stored
			// value of 0 returns Normal unchanged, and the DIRECTORY bit has no branch here.
			FileAttributes attributes = FileAttributes.Normal;
			UInt32 fileAttributes = header.attributes;

			if (fileAttributes != (UInt32)FILE_NODE_ATTR_NORMAL)
			{
				if (((UInt32)fileAttributes & (UInt32)FILE_NODE_ATTR_ARCHIVE) > 0)
					attributes |= FileAttributes.Archive;
				if (((UInt32)fileAttributes & (UInt32)FILE_NODE_ATTR_COMPRESSED) > 0)
					attributes |= FileAttributes.Compressed;
				if (((UInt32)fileAttributes & (UInt32)FILE_NODE_ATTR_ENCRYPTED) > 0)
					attributes |= FileAttributes.Encrypted;
				if (((UInt32)fileAttributes & (UInt32)FILE_NODE_ATTR_HIDDEN) > 0)
					attributes |= FileAttributes.Hidden;
				if (((UInt32)fileAttributes & (UInt32)FILE_NODE_ATTR_READONLY) > 0)
					attributes |= FileAttributes.ReadOnly;
				if (((UInt32)fileAttributes & (UInt32)FILE_NODE_ATTR_SYSTEM) > 0)
					attributes |= FileAttributes.System;
			}

			return attributes;
		}

		/// <summary>
		/// This is the inverse of the tick split: the UInt32 halves widen to Int64, the low half is
		/// masked and the high half is shifted up by 32. For example, lo = 5 and hi = 1 give
		/// 0x100000005 ticks. The DateTime constructor throws ArgumentOutOfRangeException when the
		/// joined value exceeds DateTime.MaxValue.
		/// </summary>
		internal static DateTime GetDateTimeFromLongLong(Int64 dateTimeLo, Int64 dateTimeHi)
		{
			return new DateTime((dateTimeHi << 32) | (dateTimeLo & 0xFFFFFFFF));
		}

		/// <summary>
		/// Bytes are copied up to the first zero or through all 128, then decoded as UTF-8. i ends
		/// at the terminator's index, or at 128 when the block has no zero.
		/// </summary>
		internal unsafe static String GetArchiveHeaderDescription(ArchiveHeader header)
		{
			byte[] temp = new byte[ARCHIVE_DESCRIPTION_LEN];
			int i = 0;

			for (i = 0; i < ARCHIVE_DESCRIPTION_LEN; i++)
			{
				if ((temp[i] = ((byte*)&header.description.fixedBuffer)[i]) == 0)
					break;
			}

			return Encoding.UTF8.GetString(temp, 0, i);
		}

		/// <summary>
		/// A null description leaves the block untouched. The encoded bytes are cut to 127 so the
		/// terminator always fits: a 200-byte UTF-8 string keeps its first 127 bytes, with a zero
		/// at index 127. Bytes after the terminator are left as they were.
		/// </summary>
		internal unsafe static void SetArchiveHeaderDescription(ref ArchiveHeader header, String description)
		{
			if (description == null)
				return;

			byte[] temp = Encoding.UTF8.GetBytes(description);
			int length = Math.Min(temp.Length, ARCHIVE_DESCRIPTION_LEN - 1);

			fixed (byte* pByte = &header.description.fixedBuffer)	// Get a byte pointer.
			{
				for (int i = 0; i < length; i++)
					pByte[i] = temp[i];

				pByte[length] = 0;		// Null-terminate the string
			}
		}

		/// <summary>
		/// The ticks are stored as low and high 32-bit halves, the form that
		/// GetDateTimeFromLongLong joins back together.
		/// </summary>
		internal static void SetArchiveHeaderTimestamp(ref ArchiveHeader header, DateTime time)
		{
			long createdTimestamp = time.Ticks;

			header.createdDateLo = (UInt32)(createdTimestamp & 0xFFFFFFFF);
			header.createdDateHi = (UInt32)((createdTimestamp >> 32) & 0xFFFFFFFF);
		}
	}
}
