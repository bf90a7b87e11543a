using System;
using System.IO;

namespace Welronix.Archive
{
	/// <summary>
	/// Contains details about a FileNode.
	/// </summary>
	public class FileNodeInfo
	{
		#region Constructors

		internal FileNodeInfo(ArchiveInternal.FileNodeHeader header)
		{
			this.size = header.size;
			this.checksum = header.checksum;
			this.attributes = ArchiveInternal.FileAttributesFromFileNodeHeader(header);
			this.modified = ArchiveInternal.GetDateTimeFromLongLong(header.modifiedDateLo, header.modifiedDateHi);
		}
		
		#endregion

		#region Private members

		/// <summary>
		/// The size is widened from the header's UInt32. The Attributes property carries the Normal
		/// bit together with any mapped flags.
		/// </summary>
		private Int64 size = 0;
		private FileAttributes attributes = FileAttributes.Normal;
		private DateTime modified;
		private UInt32 checksum = 0;

		#endregion

		#region Public Properties

		#region Size
		/// <summary>
		/// Gets a value indicating the size of the file, in bytes
		/// </summary>
		public Int64 Size { get { return this.size; } }
		#endregion
		#region Attributes
		/// <summary>
		/// Gets a value containing the flags for the file
		/// </summary>
		public FileAttributes Attributes { get { return this.attributes; } }
		#endregion
		#region Modified
		/// <summary>
		/// Gets a DateTime indicating when the file under this node was modified.
		/// </summary>
		public DateTime Modified { get { return this.modified; } }
		#endregion
		#region Checksum
		/// <summary>
		/// Gets a checksum of the file provided by the archive, if present.
		/// </summary>
		public UInt32 Checksum { get { return this.checksum; } }
		#endregion

		#endregion
	}
}
