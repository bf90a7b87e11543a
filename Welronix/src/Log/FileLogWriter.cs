/*
 * Writes log rows for one named log to a daily text file and keeps the most recent rows in memory.
 * Open picks the file name and opens it for append; OnLog filters each row by the enabled types,
 * writes and flushes it, and reopens the file when none is open. CheckLog closes the file when the
 * day changes, so the next OnLog opens a file named for the new date, and the static Archive moves
 * older .log files into an archive folder. Directory, archive, compress, rename and PID options
 * are static and shared by all instances; logLock guards the per-instance file and buffer state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

using Welronix.Util;

using System.Diagnostics;

namespace Welronix.Log
{
	#region B/X Logging Stuff

	public class FileLogWriter : ILogListener
	{
		#region Member Varaibles

		/// <summary>
		/// Guards the static options and the first-read flag, and serializes Archive runs.
		/// </summary>
		private static readonly object _staticSettingsLock = new object();
		/// <summary>
		/// Once set, later ReadStaticSettings calls change nothing, so the directory and archive
		/// options keep their first values for the process.
		/// </summary>
		private static bool _hassettings = false;
		private static string _logDir;
		private static bool _archive = true;
		private static bool _compress = false;
		/// <summary>
		/// When true, an existing file for today is renamed to a numbered name and the new run
		/// writes the plain name; when false, the new run takes the first free numbered name
		/// instead.
		/// </summary>
		private static bool _retainFilenameOnStart = true;
		private static bool _appendPID = false;

		/// <summary>
		/// Guards log, buffer and numEntries; Open takes it only when tlock is true.
		/// </summary>
		private readonly object logLock = new object();
		private StreamWriter log;
		private string logName = "default";
		/// <summary>
		/// Time the current file was opened; CheckLog compares its Day with the clock to detect a
		/// new day.
		/// </summary>
		private DateTime fileDateTime = DateTime.MinValue;

		private Settings settings;
		/// <summary>
		/// Bit mask of enabled LogType values, built by ReadLogSettings and tested in OnLog.
		/// </summary>
		private int logTypes;

		private Queue<LogRow> buffer;
		private int bufferSize = 100;
		private long numEntries;

		#endregion

		#region Constructor

		public FileLogWriter()
		{
		}

		#endregion

		public void OnSettingsChanged()
		{
			ReadLogSettings(settings);
		}

		/// <summary>
		/// Example: name App with PID appending on, in process 1234, gives App_yyyy-MM-dd-1234,
		/// with the date taken from dt.
		/// </summary>
		private static string GetFilename(DateTime dt, string name, bool pid)
		{
			return GetFilename(dt, name) + (pid ? "-" + Process.GetCurrentProcess().Id : "");
		}

		private static string GetFilename(DateTime dt, string name)
		{
			return name + "_" + dt.ToString("yyyy-MM-dd");
		}

		/// <summary>
		/// Each dump goes to its own file under Dump in the log directory. The tick count keeps two
		/// dumps in the same second apart, and CreateNew makes a name clash fail instead of
		/// overwriting. Failures are printed to the console, not thrown.
		/// </summary>
		public void OnDump(string data)
		{
			try
			{
				string dumpPath = Path.Combine(_logDir, "Dump");
				if (!Directory.Exists(dumpPath))
					Directory.CreateDirectory(dumpPath);

				using (StreamWriter sw = new StreamWriter(File.Open(
					Path.Combine(dumpPath, string.Format("{0}_{1}{2}-{3}.txt",
					 logName, StringUtil.ToDateTimeString(DateTime.Now), _appendPID ? "-" + Process.GetCurrentProcess().Id : "", DateTime.Now.Ticks)), FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
				{
					sw.Write(data);
				}
			}
			catch (Exception e)
			{
				Log("FILELOGLISTENER EXCEPTION: " + e);
			}
		}

		public bool Open(string name, Settings s)
		{
			return Open(name, s, true);
		}

		/// <summary>
		/// Returns false without doing anything when a file is already open. tlock is false when
		/// the caller already holds logLock, as OnLog does. On failure log stays null, so OnLog
		/// tries again on its next row.
		/// </summary>
		protected bool Open(string name, Settings settings, bool tlock)
		{
			bool ret = false;
			if (tlock) Monitor.Enter(logLock);
			try
			{
				if (log == null)
				{
					this.logName = name;
					this.settings = settings;

					ReadSettings(settings);

					buffer = new Queue<LogRow>(bufferSize);
					numEntries = 0;

					fileDateTime = DateTime.Now;

					// Example with retain on and App_<date>.log present: pass 0 builds the same
					// name, which exists, so nothing moves; pass 1 moves the old file to
					// App_<date>_1.log (or _2 if _1 exists) and logFile stays the plain name. With
					// retain off, logFile advances to the first numbered name that does not exist.
					int iLogNum = 0;
					string logFile = Path.Combine(_logDir, GetFilename(fileDateTime, logName, _appendPID) + ".log");
					while (File.Exists(logFile) && iLogNum < int.MaxValue)
					{
						string newLogFile = Path.Combine(_logDir, GetFilename(fileDateTime, logName, _appendPID) + ((iLogNum == 0) ? "" : "_" + iLogNum) + ".log");

						if (_retainFilenameOnStart)
						{
							if (!File.Exists(newLogFile))
							{
								File.Move(logFile, newLogFile);
								break;
							}
						}
						else
							logFile = newLogFile;
						iLogNum++;
					}

					// Append mode keeps any content already in the chosen file, and FileShare.Read
					// lets other processes read it while it is being written.
					log = new StreamWriter(File.Open(logFile,
						FileMode.Append, FileAccess.Write, FileShare.Read));

					ret = true;
				}
			}
			catch (Exception e1)
			{
				Log("FILELOGLISTENER EXCEPTION: " + e1);
				log = null;
			}
			finally
			{
				if (tlock) Monitor.Exit(logLock);
			}
			return ret;
		}

		private void ReadSettings(Settings settings)
		{
			ReadStaticSettings(settings);
			ReadLogSettings(settings);

			// A value of zero turns off the in-memory buffer in OnLog.
			bufferSize = settings.GetInt("BufferSize", bufferSize);
		}

		public static void ReadStaticSettings(Settings settings)
		{
			lock (_staticSettingsLock)
			{
				if (!_hassettings)
				{
					_logDir = settings.GetString("Directory");

					if (_logDir == null || _logDir.Length < 1)
					{
						// With no Directory configured, uses a log folder beside this assembly's
						// module and stores that path back into the settings.
						_logDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "log");
						settings.SetString("Directory", _logDir);
					}

					if (!Directory.Exists(_logDir))
					{
						Directory.CreateDirectory(_logDir);
					}

					_archive = settings.GetBool("Archive", _archive);
					_compress = settings.GetBool("Compress", _compress);
					_retainFilenameOnStart = settings.GetBool("RetainFilenameOnStart", _retainFilenameOnStart);
					_appendPID = settings.GetBool("AppendPID", _appendPID);
					_hassettings = true;
				}
			}
		}

		public static bool HasStaticSettings
		{
			get { return _hassettings; }
		}

		private void ReadLogSettings(Settings settings)
		{
			// Reset first so that a type switched off in the settings is actually removed. Debug
			// is off unless configured; the other types default to on.
			logTypes = 0;

			if (settings.GetBool("Debug", false)) logTypes |= (int)LogType.Debug;
			if (settings.GetBool("Warning", true)) logTypes |= (int)LogType.Warning;
			if (settings.GetBool("Info", true)) logTypes |= (int)LogType.Info;
			if (settings.GetBool("Error", true)) logTypes |= (int)LogType.Error;
			if (settings.GetBool("Exception", true)) logTypes |= (int)LogType.Exception;
			if (settings.GetBool("Raw", true)) logTypes |= (int)LogType.Raw;
		}

		/// <summary>
		/// Only the day of the month is compared, so the file rolls over once per day. The file is
		/// closed here and reopened by the next OnLog with the new date in its name.
		/// </summary>
		public void CheckLog(DateTime currentTime)
		{
			if (currentTime.Day != fileDateTime.Day && log != null)
			{
				lock (logLock)
				{
					CloseLog();
					ReadSettings(settings);
				}
			}
		}

		private static void Log(string t)
		{
			Logger.LogDBMonConsole(t);
		}

		/// <summary>
		/// state must be a DateTime. Every top-level .log whose name lacks that date's yyyy-MM-dd
		/// text, for any log name, is moved to the archive folder under the first free name among
		/// name.log, name_1.log, name_2.log and so on. With compress on, it is zipped to
		/// name.log.zip and the moved file deleted. A failure on one file is printed and the loop
		/// goes on.
		/// </summary>
		public static void Archive(object state)
		{
			if (_archive)
			{
				lock (_staticSettingsLock)
				{
					try
					{
						DateTime currentDateTime = (DateTime)state;

						string archivePath = Path.Combine(_logDir, "archive");
						if (_archive && !Directory.Exists(archivePath))
							Directory.CreateDirectory(archivePath);

						// Find all log files except for today's log and move them to the archive
						string[] fileList = Directory.GetFiles(_logDir, "*.log", SearchOption.TopDirectoryOnly);
						if (fileList.Length > 0)
						{
							string today = currentDateTime.ToString("yyyy-MM-dd");
							foreach (string f in fileList)
							{
								string fileName = Path.GetFileNameWithoutExtension(f);
								if (StringUtil.HasContent(fileName) && !fileName.Contains(today))
								{
									// Move current log
									try
									{
										string newFilename;
										int index = 0;
										do
										{
											newFilename = string.Format("{0}{1}.log", fileName, index > 0 ? "_" + index : "");
											index++;
										}
										while (File.Exists(Path.Combine(archivePath, newFilename)));

										string newFilenameFullPath = Path.Combine(archivePath, newFilename);
										File.Move(f, newFilenameFullPath);

										if (_compress)
										{
											using (FileStream compressFS = new FileStream(string.Format("{0}.zip", newFilenameFullPath), FileMode.Create))
											{
												using (var archive = new ZipArchive(compressFS, ZipArchiveMode.Create))
												{
													archive.CreateEntryFromFile(newFilenameFullPath, newFilename);
												}
											}
											File.Delete(newFilenameFullPath);
										}
									}
									catch (Exception e)
									{
										Log("FILELOGWRITER ARCHIVE-MOVE-FILE EXCEPTION: " + e.Message);
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						Log("FILELOGWRITER ARCHIVE EXCEPTION: " + e.Message);
					}
				}
			}
		}

		public void Close()
		{
			Monitor.Enter(logLock);
			try
			{
				CloseLog();
			}
			finally
			{
				Monitor.Exit(logLock);
			}
		}

		/// <summary>
		/// Close and CheckLog call this under logLock. Clearing the buffer and count means the ring
		/// starts empty after the next open.
		/// </summary>
		protected void CloseLog()
		{
			if (log != null)
			{
				try
				{
					log.Close();
					log.Dispose();
				}
				catch (Exception){}
				log = null;
			}

			buffer.Clear();
			numEntries = 0;
		}  // End log close

		/// <summary>
		/// Opens the file when none is open, which is how writing resumes after CheckLog or a
		/// failure. If that open fails, an underscore is added to the name, so the next row tries
		/// App_, then App__, and so on.
		/// </summary>
		public void OnLog(LogRow entry)
		{
			try
			{
				lock (logLock)
				{
					if (log == null)
					{
						// Lets try opening the log
						Open(LogName, settings, false);  // Force the open if there was a build up of log entries
						if (log == null)
						{
							// If Open doesn't work, lets make sure there's a log
							logName += "_";
						}
					}

					if (entry != null && log != null)
					{
						// First check buffer
						if (bufferSize > 0)
						{
							// Example with bufferSize 100: the 101st row dequeues the oldest
							// before it is added, so the queue stays at 100.
							if (numEntries >= bufferSize)
								buffer.Dequeue();

							// Add the new entry
							buffer.Enqueue(entry);
							numEntries++;
						}

						// Then log entry if it's the right type
						if ((logTypes & (int)entry.Type) > 0)
						{
							log.WriteLine(entry.ToString());
							log.Flush();
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any write failure closes the file, so the next row reopens it.
				Log("FILELOGLISTENER EXCEPTION: " + e);
				CloseLog();
			}
		}  // End on log

		#region Properties

		public string ListenerName { get { return "FileListener"; } }

		public string LogName { get { return this.logName; } }

		#endregion
	}

	#endregion
}
