/*
 * Keeps one process-wide table of named Loggers, each wired to the writer classes listed under the
 * Log settings' Writers key. A background thread polls the clock every five seconds and, on a new
 * day, passes the time to every stored Logger so file writers can roll over. When settings come
 * from the registry, a second thread watches the Log key and forwards changes to every stored
 * Logger. Both threads share the logs dictionary with GetLogger and lock it for each pass. Release
 * stops the threads, closes the loggers and clears the instance, so the next Instance call builds
 * a new one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using Welronix.Util;

namespace Welronix.Log
{
	#region B/X Logging Stuff

	public class LogManager : IKeyChangeCallback
	{
		#region Member Variables

		private static LogManager instance;
		private Settings settings;

		/// <summary>
		/// Only loggers made by GetLogger(name) are stored here, and only they receive rollover
		/// checks and settings changes.
		/// </summary>
		private Dictionary<string, Logger> logs = new Dictionary<string, Logger>();

		// Console and/or file
		private bool writeConsole = true;

		// Send log info to the debug monitor
		private bool writeDBMon = true;

		private Thread checkLogThread;
		private DateTime lastCheckDateTime;

		private Thread keyWatcher;

		#endregion

		#region Constructor

		private LogManager()
		{
			settings = Settings.New("Log");
			writeConsole = settings.GetBool("Console", writeConsole);
			writeDBMon = settings.GetBool("DBMon", writeDBMon);

			// Starting from now means the first rollover happens at the next change of day, not at
			// startup.
			lastCheckDateTime = DateTime.Now;

			// need to start the thread and watch date changes
			if (checkLogThread == null)
			{
				checkLogThread = new Thread(new ThreadStart(CheckLog));
				checkLogThread.IsBackground = true;
				checkLogThread.Start();
			}

			if (settings.ClassType == SettingsType.Registry)
			{
				// need to start a thread and watch key changes
				keyWatcher = new Thread(RegKeyWatch);
				keyWatcher.Name = "LogManager Registry Key Watcher";
				keyWatcher.IsBackground = true;
				keyWatcher.Start();
			}
		}

		#endregion

		#region Registry Watcher

		/// <summary>
		/// Repeats WatchRegistryChanges with this object as the callback; any exception, including
		/// the abort from Release, ends the loop and clears the field.
		/// </summary>
		private void RegKeyWatch()
		{
			try
			{
				while (true)
				{
					RegSettings.WatchRegistryChanges(this, "SOFTWARE\\Welronix\\Log");
				}
			}
			catch (Exception)
			{
			}
			keyWatcher = null;
		}  // end RegKeyWatch

		/// <summary>
		/// The key name is not used; every stored logger rereads its settings.
		/// </summary>
		public void OnKeyChange(string key)
		{
			lock (logs)
			{
				foreach (Logger l in logs.Values)
					l.OnSettingsChanged();
			}
		}

		#endregion

		/// <summary>
		/// Also sets the default for loggers created after this call.
		/// </summary>
		public void LogToConsole()
		{
			writeConsole = true;

			lock (logs)
			{
				foreach (Logger l in logs.Values)
					l.LogToConsole = true;
			}
		}

		public static void Create()
		{
			if (instance == null)
			{
				instance = new LogManager();
			}
		}  // End Create

		public static LogManager Instance
		{
			get
			{
				if (instance == null)
				{
					Create();
				}
				return instance;
			}
		}  // End Instance

		public static bool HasInstance
		{
			get { return instance != null; }
		}

		public void Release()
		{
			try
			{
				if (keyWatcher != null)
				{
					keyWatcher.Abort();
					keyWatcher = null;
				}
			}
			catch (Exception) { }

			try
			{
				if (checkLogThread != null)
				{
					checkLogThread.Abort();
					checkLogThread = null;
				}
			}
			catch (Exception) { }

			try
			{
				lock (logs)
				{
					if (logs.Count > 0)
					{
						foreach (Logger log in logs.Values)
						{
							log.Close();
						}
						logs.Clear();
					}
				}
			}
			catch (Exception) { }

			instance = null;
		}  // End release

		/// <summary>
		/// A ThreadAbortException from Release ends the loop; other exceptions are printed and
		/// polling goes on.
		/// </summary>
		protected void CheckLog()
		{
			bool wtd = true;
			while (wtd)
			{
				try
				{
					lock (logs)
					{
						// Only check log if we're at a new day
						if (DateTime.Now.Day != lastCheckDateTime.Day)
						{
							lastCheckDateTime = DateTime.Now;
							foreach (Logger l in logs.Values)
							{
								try
								{
									l.CheckLog(lastCheckDateTime);
								}
								catch (ThreadAbortException)
								{
									wtd = false;
								}
								catch (Exception e)
								{
									Console.WriteLine("LOGMANAGER-CheckLog: Exception = " + e.Message);
								}
							}
						}
					}

					Thread.Sleep(5 * 1000);
				}
				catch (ThreadAbortException)
				{
					wtd = false;
				}
				catch (Exception e)
				{
					Console.WriteLine("LOGMANAGER-CheckLog: Exception = " + e.Message);
				}
			}
		}

		/// <summary>
		/// Builds a new logger on each call, with console and DBMon off and the given listener as
		/// its only one. The logger is not stored, and the listener is not opened here.
		/// </summary>
		public Logger GetLogger(string logName, ILogListener listener)
		{
			Logger log = new Logger(logName, false, false);
			log.AddListener(listener);
			return log;
		}

		/// <summary>
		/// Returns the stored logger for the name when there is one. Otherwise each writer class
		/// named under Writers is created by full type name from this assembly and opened with its
		/// own settings node. A writer that fails to open is reported and left out, and the logger
		/// is stored even with no listeners.
		/// </summary>
		public Logger GetLogger(string logName)
		{
			Logger log = null;
			lock (logs)
			{
				if (logs.ContainsKey(logName))
				{
					logs.TryGetValue(logName, out log);
				}
				else
				{
					// Create a new logger
					log = new Logger(logName, writeConsole, writeDBMon);

					// Load the interfaces from our settings
					string[] writers = settings["Writers"].GetSubKeys();

					// Add a default if there's no writers listed
					if (writers == null || writers.Length == 0)
					{
						writers = new string[1];
						writers[0] = "Welronix.Log.FileLogWriter";
						Settings sl = settings["Writers"][writers[0]];
					}

					Assembly asm = Assembly.GetAssembly(GetType());

					// Loop through the log writers names and create an instance of it
					foreach (string key in writers)
					{
						ILogListener listener = (ILogListener)asm.CreateInstance(key);
						// tell the log listener to open the file
						if (listener.Open(logName, settings["Writers"][key]))
						{
							log.AddListener(listener);
						}
						else
						{
							Console.WriteLine("LOGMANAGER: FAILED TO OPEN LOG -> NAME=" + logName + " CLASS=" + key);
						}
					}

					logs.Add(logName, log);
				}
			}

			return log;
		}  // End Get logger

		/// <summary>
		/// Reads Directory from the default file writer's node; FileLogWriter writes its default
		/// path there when none is set.
		/// </summary>
		public string GetLogDir()
		{
			Settings s = settings["Writers"]["Welronix.Log.FileLogWriter"];
			return s.GetString("Directory");
		}

		#endregion
	}
}
