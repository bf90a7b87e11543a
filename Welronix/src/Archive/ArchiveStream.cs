using System;
using System.IO;

namespace Welronix.Archive
{
	/// <summary>
	/// Abstract base class for all IArchiveStream implementations
	/// </summary>
	public abstract class ArchiveStream : IArchiveStream
	{
		protected Stream stream = null;
		protected StreamMode streamMode = StreamMode.Read;
		protected long lockOffset = 0;
		protected long lockEndOffset = 0;
		protected bool excludeContent = false;

		protected ArchiveStream()
		{
		}

		~ArchiveStream()
		{
			this.Free();
		}

		/// <summary>
		/// A lockEndOffset of 0 means no lock is set. Otherwise the position must lie between
		/// lockOffset and lockEndOffset, and a request is shortened to end at the lock boundary.
		/// For example, a lock over 100 to 150 at position 140 cuts a 20-byte read down to 10
		/// bytes.
		/// </summary>
		protected int CheckLockedStream(ref Int32 refBytesToAccess)
		{
			long currentPosition = 0;
			long bytesToAccess = refBytesToAccess;

			if (this.lockEndOffset > 0)
			{
				currentPosition = this.stream.Seek(0, System.IO.SeekOrigin.Current);

				if (currentPosition < this.lockOffset || currentPosition > this.lockEndOffset)
					return ArchiveInternal.RA_ACCESS_DENIED;

				if ((currentPosition + bytesToAccess) > this.lockEndOffset)
				{
					bytesToAccess = this.lockEndOffset - currentPosition;

					// At exactly the end of the lock this returns EOF rather than a zero-length
					// access.
					if (bytesToAccess == 0)
						return ArchiveInternal.RA_EOF;

					refBytesToAccess = (Int32)bytesToAccess;
				}
			}
			return ArchiveInternal.RA_OK;
		}

		protected void VerifyStream()
		{
			if (this.stream == null)
				throw new WelronixArchiveException("No underlying stream to operate on", ArchiveResult.Error);
		}

		/// <summary>
		/// Verifies the stream buffer, offset, and location before accessing data.
		/// </summary>
		/// <param name="buffer">Supplied by the IArchiveStream interface (We verify that it's not null)</param>
		/// <param name="offset">Supplied by the IArchiveStream interface (We verify that the offset doesn't go beyond the buffer size)</param>
		/// <param name="bytesToRead">Reference of the length to read. Used in operations. This value may be changed by this method.</param>
		/// <returns>True if the read or write operation okay to proceed, and false if we're at EOF and the requested operation is a READ.</returns>
		protected bool VerifyContext(byte[] buffer, Int32 offset, ref Int32 bytesToRead, StreamMode requestedStreamMode)
		{
			int result = 0;

			this.VerifyStream();
						
			if (buffer == null)
				throw new WelronixArchiveException("buffer must not be null", ArchiveResult.Error);
			// Only the starting offset is checked against the buffer. Offset plus count is left
			// for the underlying stream to validate.
			if (offset > buffer.Length)
				throw new WelronixArchiveException("Offset points beyond buffer size", ArchiveResult.Error);
			if ((this.streamMode & requestedStreamMode) == 0)
				throw new WelronixArchiveException("Access denied to requested mode", ArchiveResult.AccessDenied);
			if ((result = this.CheckLockedStream(ref bytesToRead)) != ArchiveInternal.RA_OK)
			{
				if (result == ArchiveInternal.RA_EOF)
					return false;
				throw new WelronixArchiveException("Access denied to requested region", (ArchiveResult)result);
			}

			return true;
		}

		public Stream Detach()
		{
			Stream stream = this.stream;
			this.stream = null;

			return stream;
		}


		// IArchiveStream implementation

		#region IArchiveStream members

		/// <summary>
		/// Read from stream.
		/// </summary>
		/// <param name="buffer">The buffer to read into.</param>
		/// <param name="offset">The offset within the buffer at which data is first written.</param>
		/// <param name="bytesToRead">The maximum number of bytes to read.</param>
		/// <returns>The number of bytes read. When the end of the stream has been reached,
		/// this method will return -1.</returns>
		public virtual Int32 Read(byte[] buffer, Int32 offset, Int32 bytesToRead)
		{
			Int32 bytesRead = 0;

			// The end of the stream is reported as -1, not 0. A loop that only tests for "> 0", as
			// the copy loops do, stops either way.
			if (!this.VerifyContext(buffer, offset, ref bytesToRead, StreamMode.Read))
				return -1;

			if ((bytesRead = this.stream.Read(buffer, offset, bytesToRead)) == 0)
				bytesRead = -1;

			return bytesRead;
		}

		/// <summary>
		/// Writes data to the archive from a buffer.
		/// </summary>
		/// <param name="buffer">Buffer to write from.</param>
		/// <param name="offset">Offset within buffer.</param>
		/// <param name="bytesToWrite">Maximum bytes to write.</param>
		public virtual void Write(byte[] buffer, Int32 offset, Int32 bytesToWrite)
		{
			// The returned flag is ignored here, so when a write reaches the end of the lock it
			// goes through with the original count.
			this.VerifyContext(buffer, offset, ref bytesToWrite, StreamMode.Write);
			this.stream.Write(buffer, offset, bytesToWrite);
		}

		/// <summary>
		/// Seek to a new position in the archive, relative to the origin.
		/// </summary>
		/// <param name="offset">Relative position to seek.</param>
		/// <param name="origin">Origin to seek from.</param>
		public virtual long Seek(long offset, SeekOrigin origin)
		{
			System.IO.SeekOrigin seekFrom;

			VerifyStream();

			if (origin == SeekOrigin.Begin)
				seekFrom = System.IO.SeekOrigin.Begin;
			else if (origin == SeekOrigin.Current)
				seekFrom = System.IO.SeekOrigin.Current;
			else
				seekFrom = System.IO.SeekOrigin.End;

			// When a lock is set, offsets from Begin are relative to lockOffset.
			if (this.lockOffset > 0 && seekFrom == System.IO.SeekOrigin.Begin)
			{
				offset = this.lockOffset + offset;
			}

			return this.stream.Seek(offset, seekFrom);
		}

		public virtual long Size
		{
			get
			{
				long streamPos = 0;
				long streamEnd = 0;
				long size = 0;

				this.VerifyStream();

				// With a lock, the size is the length of the locked region. Without one, it is the
				// full stream length, and the current position is restored afterwards.
				if (this.lockEndOffset > 0)
				{
					size = this.lockEndOffset - this.lockOffset;
				}
				else
				{
					streamPos = this.stream.Seek(0, System.IO.SeekOrigin.Current);
					streamEnd = this.stream.Seek(0, System.IO.SeekOrigin.End);
					this.stream.Seek(streamPos, System.IO.SeekOrigin.Begin);

					size = streamEnd;
				}

				return size;
			}
		}

		public virtual Boolean ExcludeContent
		{
			get { return this.excludeContent; }
			set { this.excludeContent = value; }
		}

		/// <summary>
		/// Setting a lock moves the position to the start of the region. The locked region is
		/// offset to offset + size.
		/// </summary>
		public virtual void Lock(long offset, long size)
		{
			this.VerifyStream();

			if ((this.streamMode & StreamMode.Read) < StreamMode.Read)
				throw new WelronixArchiveException("Can not lock region: Access denied", ArchiveResult.AccessDenied);

			this.stream.Seek(offset, System.IO.SeekOrigin.Begin);

			this.lockOffset = offset;
			this.lockEndOffset = offset + size;
		}

		/// <summary>
		/// This closes the stream only once. The finalizer is suppressed only after a real close.
		/// </summary>
		public virtual void Free()
		{
			if (this.stream != null)
			{
				this.stream.Close();
				this.stream = null;

				GC.SuppressFinalize(this);
			}
		}

		public virtual void Flush()
		{
			if (this.stream != null)
			{
				this.stream.Flush();
			}
		}

		public abstract IArchiveStream Clone();
		#endregion
	}
}
