using System;
using System.Text;
using System.IO;

namespace Welronix.Archive
{
	#region FileNode
    public class FileNode : StreamNode
	{
        internal ArchiveInternal.FileNodeHeader header;

        protected internal FileNode(String name, ArchiveNode parent)
            : base(name, null, parent, NodeType.File)
		{
			// Every header field starts at zero until Read or a caller fills it in.
			this.header.attributes = this.header.checksum = this.header.modifiedDateHi = this.header.modifiedDateLo = this.header.size = 0;
		}

		#region FileInfo
		/// <summary>
		/// Gets the FileInfo (header) for this node/file.
		/// </summary>
		public FileNodeInfo FileInfo
		{
			get { return new FileNodeInfo(this.header); }
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Writes the file contained within this node to disk
		/// </summary>
		/// <param name="path">The folder in which to write the file contained in this node</param>
		/// <remarks>
		/// Note: This method may eventually become private.
		/// </remarks>
		private void WriteToFile(String path)
		{
			IArchiveStream dataIn;
			FileArchiveStream dataOut;
			int bytesRead = 0;
			byte[] buffer = new byte[ArchiveInternal.ARCHIVE_WRITE_BUFFER];
			String strDataOut = path;

			if (!strDataOut.EndsWith("\\"))
				strDataOut += "\\";
			// The base path gets a trailing backslash before it is resolved, and the resolved
			// output path must start with it. This rejects names like "..\x" that would escape the
			// folder.
			String fullBasePath = Path.GetFullPath(strDataOut);
			strDataOut += this.name;

			if (!Path.GetFullPath(strDataOut).StartsWith(fullBasePath, StringComparison.OrdinalIgnoreCase))
				throw new WelronixArchiveException("Entry '" + this.name + "' points outside the target folder", ArchiveResult.AccessDenied);

			dataOut = FileArchiveStream.Create(strDataOut, StreamMode.Write | StreamMode.Create);
			dataIn = this.GetStream();

			while ((bytesRead = dataIn.Read(buffer, 0, ArchiveInternal.ARCHIVE_WRITE_BUFFER)) > 0)
			{
				dataOut.Write(buffer, 0, bytesRead);
			}

			// Attributes are applied while dataOut is still open. If ReadOnly is set this way, it
			// does not block writes already in progress.
			ArchiveInternal.SetFileNodeHeader(strDataOut, this.header);

			dataOut.Free();
			dataIn.Free();
		}
		#endregion
		#region Extract

		public override void Extract(string fileName)
		{
			base.Extract(fileName);
			ArchiveInternal.SetFileNodeHeader(fileName, header);
		}
		#endregion
		#region Write
        public override void Write(IArchiveStream stream)
		{
			IArchiveStream data = null;
			String oldName;
			String newName;
			byte[] headerBuffer;

			// Copy it from our own existing archive to a new archive, with a new header. 
			if (this.IsReadable)
			{
				if (!stream.ExcludeContent)
					data = this.GetStream();

				headerBuffer = ArchiveInternal.GetFileNodeHeader(this.FileInfo).GetBytes();
			}
			else
			{
				if (!stream.ExcludeContent)
					data = FileArchiveStream.Create(this.Name, StreamMode.Read);

				headerBuffer = ArchiveInternal.GetFileNodeHeader(this.Name).GetBytes();
			}
			
			// Temporarily swap the name: Only Filename will be written
			oldName = this.name;
			newName = Path.GetFileName(oldName);
			this.Name = newName;

			base.WriteNodeHeader(stream);				// Write out the node itself

			stream.Write(headerBuffer, 0, headerBuffer.Length);

			this.name = oldName;

			// Copy the data
			if (data != null)
			{
				byte[] buffer = new byte[ArchiveInternal.ARCHIVE_WRITE_BUFFER];
				int bytesRead = 0;

				while ((bytesRead = data.Read(buffer, 0, ArchiveInternal.ARCHIVE_WRITE_BUFFER)) > 0)
					stream.Write(buffer, 0, bytesRead);

				data.Free();
			}
		}
		#endregion
		#region Read

        public override void Read(IArchiveStream stream)
		{
			// The 20-byte file header sits right after the node name. The content starts at the
			// recorded offset and is skipped over so that the stream ends up at the next node.
			byte[] buffer = new byte[ArchiveInternal.FileNodeHeader.Size];

			stream.Read(buffer, 0, ArchiveInternal.FileNodeHeader.Size);

			this.header = ArchiveInternal.FileNodeHeader.FromBytes(buffer);
			this.offset = stream.Seek(0, SeekOrigin.Current);
			// Sizes of 2 GiB or more turn negative when cast to Int32.
			this.streamSize = (Int32)this.header.size;

			// When content is excluded there is nothing to skip, and the node stays unreadable.
			if (!stream.ExcludeContent)
			{
				stream.Seek(this.header.size, SeekOrigin.Current);
				this.readable = true;
			}

			this.UnderlyingStream = stream;
		}
		#endregion
	}
	#endregion
}
