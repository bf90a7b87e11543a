/*
 * Sends each log row to a list of listeners and, when LogToConsole is set, to the console, keeping
 * running counts of Error and Exception rows. Writing, adding or removing listeners, rollover
 * checks and closing all take the same lock, so a listener receives one row at a time. Overloads
 * without an id fill it with the calling Type.Method name from the stack trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Welronix.Log
{
	public class Logger
	{
		private readonly string _logName;
		private readonly bool _writeDbMon;
		private readonly List<ILogListener> _listeners = new List<ILogListener>();
		private readonly object _classLock = new object();

		public Logger(string logName, bool writeConsole, bool writeDbMon)
		{
			ErrorCount = 0;
			ExceptionCount = 0;
			_logName = logName;
			LogToConsole = writeConsole;
			_writeDbMon = writeDbMon;
		}

		/// <summary>
		/// LogManager.LogToConsole switches this on for every stored logger.
		/// </summary>
		public bool LogToConsole { get; set; }

		public void OnSettingsChanged()
		{
			lock (_classLock)
			{
				foreach (ILogListener lw in _listeners)
				{
					lw.OnSettingsChanged();
				}
			}
		}

		/// <summary>
		/// Closes and drops every listener; rows written later still reach the console but no
		/// listener.
		/// </summary>
		public void Close()
		{
			lock (_classLock)
			{
				foreach (ILogListener lw in _listeners)
				{
					lw.Close();
				}
				_listeners.Clear();
			}
		}

		public void CheckLog(DateTime currentTime)
		{
			try
			{
				lock (_classLock)
				{
					foreach (ILogListener l in _listeners)
						l.CheckLog(currentTime);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Logger.CheckLog: Exception >> " + e);
			}
		}

		/// <summary>
		/// Duplicates are not checked, so a listener added twice receives each row twice.
		/// </summary>
		public void AddListener(ILogListener listener)
		{
			lock (_classLock)
			{
				Console.WriteLine("Logger.AddListener: " + listener.ListenerName);
				_listeners.Add(listener);
			}
		}

		public void RemoveListener(ILogListener listener)
		{
			lock (_classLock)
			{
				Console.WriteLine("Logger.RemoveListener: " + listener.ListenerName);
				if (_listeners != null)
					_listeners.Remove(listener);
			}
		}

		public void Debug(string id, string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Debug, id, message));
		}

		public void Info(string id, string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Info, id, message));
		}

		/// <summary>
		/// The id is the caller's Type.Method name, or empty if the frame cannot be resolved.
		/// </summary>
		public void Info(string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Info, GetCallingMethod(), message));
		}

		public void Warning(string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Warning, GetCallingMethod(), message));
		}

		public void Warning(string id, string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Warning, id, message));
		}

		public void Error(string id, string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Error, id, message));
		}

		public void Error(string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Error, GetCallingMethod(), message));
		}

		public void Exception(string id, string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Exception, id, message));
		}

		public void Exception(string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Exception, GetCallingMethod(), message));
		}

		public void Exception(string id, Exception e)
		{
			Write(new LogRow(DateTime.Now, LogType.Exception, id, GetExceptionMessage(e)));
		}

		/// <summary>
		/// Uses the exception's own LogType, which need not be Exception.
		/// </summary>
		public void Exception(LoggerException e)
		{
			Write(new LogRow(DateTime.Now, e.LogType, e.Id, e.Message));
		}

		/// <summary>
		/// Raw rows have an empty id, and ToString leaves out type and id.
		/// </summary>
		public void Raw(string message)
		{
			Write(new LogRow(DateTime.Now, LogType.Raw, "", message), true);
		}

		public void Raw(string message, bool validate)
		{
			Write(new LogRow(DateTime.Now, LogType.Raw, "", message), validate);
		}

		public void Write(LogRow logEntry)
		{
			Write(logEntry, true);
		}

		/// <summary>
		/// Validation changes the row in place before any listener sees it; the counters are
		/// updated after all listeners return.
		/// </summary>
		protected void Write(LogRow logEntry, bool validate)
		{
			lock (_classLock)
			{
				if (validate)
					logEntry.Validate();

				if (LogToConsole)
					Console.WriteLine(logEntry.ToString());

				foreach (ILogListener listener in _listeners)
					listener.OnLog(logEntry);

				switch (logEntry.Type)
				{
					case LogType.Error:
						ErrorCount++;
						break;
					case LogType.Exception:
						ExceptionCount++;
						break;
				}
			}
		}

		/// <summary>
		/// Each listener chooses where the dump goes; FileLogWriter writes it to its own file.
		/// </summary>
		public void Dump(string data)
		{
			foreach (ILogListener listener in _listeners)
			{
				listener.OnDump(data);
			}
		}

		#region Properties

		public int ExceptionCount { get; private set; }

		public int ErrorCount { get; private set; }

		public string LogName { get { return _logName; } }

		#endregion

		#region Static

		public static void LogDBMonConsoleRaw(string t)
		{
			Console.Write(t);
		}

		public static void LogDBMonConsole(string t)
		{
			Console.WriteLine(t);
		}

		/// <summary>
		/// Does nothing when log is null.
		/// </summary>
		public static void LOG(Logger log, LogType lt, string id, String message)
		{
			if (log != null)
				log.Write(new LogRow(DateTime.Now, lt, id, message));
		}

		/// <summary>
		/// Example: an exception with an inner one gives its message, its stack trace, a line
		/// reading Inner exception, then the inner message and stack trace; deeper inner exceptions
		/// are left out.
		/// </summary>
		public static string GetExceptionMessage(Exception exception)
		{
			string message = exception.Message;

			string stackTrace = exception.StackTrace;
			if (stackTrace != null && !stackTrace.Equals(string.Empty))
			{
				message += "\r\n" + stackTrace;
			}

			Exception innerException = exception.InnerException;
			if (innerException != null)
			{
				message += "\r\n" + "Inner exception" + "\r\n" + innerException.Message;
				message += "\r\n" + innerException.StackTrace;
			}

			return message;
		}

		private static string GetCallingMethod()
		{
			// Frame 2 skips this method and the public overload, naming the overload's caller; it
			// only holds while the public overloads call this the same way.
			StackFrame frame = new StackTrace().GetFrame(2);
			if (frame == null || frame.GetMethod() == null)
				return "";
			Type type = frame.GetMethod().ReflectedType;
			if (type != null)
				return type.Name + "." + frame.GetMethod().Name;
			else
				return frame.GetMethod().Name;
		}

		#endregion
	}
}
