using System;
using System.IO;

namespace Welronix.Archive
{
	/// <summary>
	/// Kind of an archive node; written to disk as UInt16 (ArchiveInternal.NODE_TYPE_*).
	/// </summary>
	public enum NodeType
	{
		Any = ArchiveInternal.NODE_TYPE_ANY,
		Folder = ArchiveInternal.NODE_TYPE_FOLDER,
		Stream = ArchiveInternal.NODE_TYPE_STREAM,
		File = ArchiveInternal.NODE_TYPE_FILE
	}

	/// <summary>
	/// Access an archive stream is opened with.
	/// </summary>
	[Flags]
	public enum StreamMode
	{
		Read = 0x01,
		Write = 0x02,
		Create = 0x04,
		DeleteOnClose = 0x08,
		All = Read | Write | Create | DeleteOnClose
	}

	/// <summary>
	/// Result codes of archive operations (ArchiveInternal.RA_*).
	/// </summary>
	public enum ArchiveResult
	{
		OK = ArchiveInternal.RA_OK,
		Error = ArchiveInternal.RA_ERROR,
		NotFound = ArchiveInternal.RA_NOTFOUND,
		EOF = ArchiveInternal.RA_EOF,
		NotImplemented = ArchiveInternal.RA_NOTIMPL,
		AccessDenied = ArchiveInternal.RA_ACCESS_DENIED,
		InvalidArchive = ArchiveInternal.RA_INVALID_ARCHIVE,
		ArchiveFull = ArchiveInternal.RA_ARCHIVE_FULL
	}

	/// <summary>
	/// A stream an archive is read from or written to (ArchiveStream and its subclasses).
	/// </summary>
	public interface IArchiveStream
	{
		int Read(byte[] buffer, int offset, int count);
		void Write(byte[] buffer, int offset, int count);
		long Seek(long offset, SeekOrigin origin);
		long Size { get; }
		bool ExcludeContent { get; set; }
		void Lock(long offset, long size);
		void Free();
		void Flush();
		IArchiveStream Clone();
	}

	public class WelronixArchiveException : Exception
	{
		public ArchiveResult Result { get; private set; }

		public WelronixArchiveException(string message) : this(message, ArchiveResult.Error)
		{
		}

		public WelronixArchiveException(string message, ArchiveResult result) : base(message)
		{
			Result = result;
		}

		public WelronixArchiveException(ArchiveResult result) : this("Archive operation failed: " + result, result)
		{
		}

		public WelronixArchiveException(Exception innerException) : base(innerException.Message, innerException)
		{
			Result = innerException is FileNotFoundException ? ArchiveResult.NotFound
				: innerException is UnauthorizedAccessException ? ArchiveResult.AccessDenied
				: ArchiveResult.Error;
		}
	}
}
