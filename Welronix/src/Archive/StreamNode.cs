using System;

namespace Welronix.Archive
{
	/// <summary>
	/// A node whose content is the region (offset, streamSize) of the archive stream it was read
	/// from.
	/// </summary>
	public class StreamNode : ArchiveNode
	{
		protected long offset;
		protected int streamSize;
		protected bool readable;

		public StreamNode(String name, IArchiveStream stream, ArchiveNode parent, NodeType type)
			: base(name, parent, type)
		{
			this.UnderlyingStream = stream;
		}

		/// <summary>
		/// True once the node was read with its content, so GetStream can give it.
		/// </summary>
		public bool IsReadable
		{
			get { return this.readable; }
		}

		public IArchiveStream UnderlyingStream { get; set; }

		/// <summary>
		/// A new stream over this node's content only: a clone of the underlying stream locked to
		/// the node's region. The caller frees it.
		/// </summary>
		public IArchiveStream GetStream()
		{
			if (!this.readable || this.UnderlyingStream == null)
				throw new WelronixArchiveException("Node '" + this.name + "' has no readable content", ArchiveResult.AccessDenied);

			IArchiveStream stream = this.UnderlyingStream.Clone();
			stream.Lock(this.offset, this.streamSize);
			return stream;
		}

		/// <summary>
		/// Writes the node's content to a file, replacing it.
		/// </summary>
		public virtual void Extract(string fileName)
		{
			byte[] buffer = new byte[ArchiveInternal.ARCHIVE_WRITE_BUFFER];
			int bytesRead;
			IArchiveStream dataIn = this.GetStream();
			FileArchiveStream dataOut = FileArchiveStream.Create(fileName, StreamMode.Write | StreamMode.Create);

			try
			{
				while ((bytesRead = dataIn.Read(buffer, 0, buffer.Length)) > 0)
					dataOut.Write(buffer, 0, bytesRead);
			}
			finally
			{
				dataOut.Free();
				dataIn.Free();
			}
		}

		/// <summary>
		/// Writes the node header and name (the part every node type shares).
		/// </summary>
		protected void WriteNodeHeader(IArchiveStream s)
		{
			base.Write(s);
		}
	}
}
