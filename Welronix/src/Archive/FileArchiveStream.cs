/*
 * Wraps a FileStream as an ArchiveStream, choosing the access, the create mode and delete-on-close
 * from StreamMode flags. Clone opens a second read-only handle on the same file with its own seek
 * position and copies the lock window. Free closes the handle and, for DeleteOnClose streams, also
 * deletes the file by name.
 */
using System;
using System.IO;

namespace Welronix.Archive
{
	/// <summary>
	/// An archive implementation that streams from a File.
	/// </summary>
	public class FileArchiveStream : ArchiveStream
	{
		#region Constructors

		/// <summary>
		/// Opens or creates the file according to the StreamMode flags. Any FileStream error is
		/// wrapped in a WelronixArchiveException.
		/// </summary>
		public static FileArchiveStream Create(String fileName, StreamMode streamMode)
		{
			return new FileArchiveStream(fileName, streamMode);
		}

		public static FileArchiveStream CreateTempFile()
		{
			// The name is made unique in the temp folder with a new GUID, and the file is opened
			// with StreamMode.All.
			return FileArchiveStream.Create(Path.GetTempPath() + Guid.NewGuid().ToString() + ".tmp", StreamMode.All);
		}

		#endregion

		#region Private methods
		private FileArchiveStream(String fileName, StreamMode streamMode)
		{
			// Read is the starting value and the flags below only add to it, so the handle always
			// has read access.
			FileAccess fileAccess = FileAccess.Read;				// Open for reading mode by default
			FileMode mode = FileMode.Open;
			FileOptions options = FileOptions.None;

			if (fileName == null || fileName.Length == 0)
				throw new WelronixArchiveException("File name must be supplied");

			this.fileName = fileName;
			this.streamMode = streamMode;

			// Determine stream access.
			if ((streamMode & StreamMode.Read) > 0)
				fileAccess |= FileAccess.Read;
			if ((streamMode & StreamMode.Write) > 0)
				fileAccess |= FileAccess.Write;

			// Determine stream create mode.
			if ((streamMode & StreamMode.Create) > 0)
				mode = FileMode.Create;
			else
			{
				// Without Create the mode stays FileMode.Open, so a missing file is reported as
				// NotFound here before FileStream is tried.
				if (!File.Exists(fileName))
					throw new WelronixArchiveException("File '" + fileName + "' not found", ArchiveResult.NotFound);
			}

			// Determine file options
			if ((streamMode & StreamMode.DeleteOnClose) > 0)
				options |= FileOptions.DeleteOnClose;

			try
			{
				// FileShare.Read lets Clone open its own read handle while this one stays open.
				this.stream = new FileStream(fileName, mode, fileAccess, FileShare.Read, 4096, options);
			}
			catch (Exception e)
			{
				throw new WelronixArchiveException(e);
			}
		}

		private FileArchiveStream(FileArchiveStream archiveStream, Boolean duplicate)
		{
			this.lockEndOffset= archiveStream.lockEndOffset;
			this.lockOffset = archiveStream.lockOffset;
			this.streamMode = archiveStream.streamMode;
			this.fileName = archiveStream.fileName;

			// When duplicate is false, the same Stream object is shared, so seeks and Free on
			// either stream affect both.
			if (duplicate)
			{
				// Create a new stream with an independent seek position
				try
				{
					// The handle opens read-only and shares ReadWrite and Delete, so it can
					// coexist with the original handle, which may hold write access.
					this.stream = new FileStream(archiveStream.fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				}
				catch (Exception e)
				{
					throw new WelronixArchiveException(e);
				}
			}
			else
				this.stream = archiveStream.stream;
		}

		~FileArchiveStream()
		{
			this.Free();
		}
		#endregion

		public override IArchiveStream Clone()
		{
			FileArchiveStream clone = new FileArchiveStream(this, true);
			if (clone.stream == null)
				throw new WelronixArchiveException("Failed to clone underlying stream", ArchiveResult.Error);
			return (IArchiveStream)clone;
		}

		public override void Free()
		{
			base.Free();

			// This runs after base.Free has closed the handle, and any failure to delete is
			// ignored.
			if ((this.streamMode & StreamMode.DeleteOnClose) > 0)
			{
				try
				{
					File.Delete(fileName);
				}
				catch (Exception)
				{
				}
			}
		}

		#region Private members

		private String fileName = null;
		#endregion

		#region Public Properties

		public String FileName
		{
			get { return this.fileName; }
		}
		#endregion
	}
}
