using System;
using System.Collections.Generic;
using System.IO;

namespace Welronix.Common.File
{
	/// <summary>
	/// Receives the events of a DirectoryWatcher.
	/// </summary>
	public interface IDirectoryWatcher
	{
		void OnChangedEvent(FileSystemEventArgs e);
		void OnCreatedEvent(FileSystemEventArgs e);
		void OnDeletedEvent(FileSystemEventArgs e);
		void OnRenamedEvent(FileSystemEventArgs e);
	}

	/// <summary>
	/// Watches a folder and hands its events on, except for paths whose events are disabled
	/// (files the caller is writing itself).
	/// </summary>
	public class DirectoryWatcher
	{
		private readonly FileSystemWatcher watcher;
		private readonly IDirectoryWatcher callback;
		private readonly HashSet<string> disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public DirectoryWatcher(string path, string filter, NotifyFilters filters, bool includeSubdirectories, IDirectoryWatcher callback)
		{
			this.callback = callback;
			LastEvent = DateTime.MinValue;
			watcher = new FileSystemWatcher(path, filter);
			watcher.NotifyFilter = filters;
			watcher.IncludeSubdirectories = includeSubdirectories;
			watcher.Changed += (s, e) => { if (Pass(e)) callback.OnChangedEvent(e); };
			watcher.Created += (s, e) => { if (Pass(e)) callback.OnCreatedEvent(e); };
			watcher.Deleted += (s, e) => { if (Pass(e)) callback.OnDeletedEvent(e); };
			watcher.Renamed += (s, e) => { if (Pass(e)) callback.OnRenamedEvent(e); };
		}

		/// <summary>
		/// Time of the last event seen, disabled paths included.
		/// </summary>
		public DateTime LastEvent { get; private set; }

		public void StartWatch()
		{
			watcher.EnableRaisingEvents = true;
		}

		public void StopWatch()
		{
			watcher.EnableRaisingEvents = false;
		}

		public void DisableEvents(string path)
		{
			lock (disabled) disabled.Add(Path.GetFullPath(path));
		}

		public void EnableEvents(string path)
		{
			lock (disabled) disabled.Remove(Path.GetFullPath(path));
		}

		private bool Pass(FileSystemEventArgs e)
		{
			LastEvent = DateTime.Now;
			string path = Path.GetFullPath(e.FullPath);
			lock (disabled) return !disabled.Contains(path) && !disabled.Contains(Path.GetDirectoryName(path));
		}
	}
}
