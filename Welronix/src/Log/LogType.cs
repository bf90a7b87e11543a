using System;
using Welronix.Util;

namespace Welronix.Log
{
	/// <summary>
	/// Kind of a log row. Each member is its own bit: writers keep a mask of the kinds they
	/// write. LogRow serialises the value as a short.
	/// </summary>
	[Flags]
	public enum LogType
	{
		Debug = 0x01,
		Info = 0x02,
		Warning = 0x04,
		Error = 0x08,
		Exception = 0x10,
		Raw = 0x20,
		Trace = 0x40,
		Fatal = 0x80
	}

	/// <summary>
	/// A writer a Logger hands its rows to (FileLogWriter, ConsoleLogWriter).
	/// </summary>
	public interface ILogListener
	{
		string ListenerName { get; }
		void OnSettingsChanged();
		bool Open(string name, Settings s);
		void Close();
		void CheckLog(DateTime currentTime);
		void OnDump(string data);
		void OnLog(LogRow row);
	}
}
