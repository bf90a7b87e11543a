/*
 * Writes each log row to the console as an ILogListener; Open only records the name that LogName
 * returns, and the other hooks do nothing.
 */
using System;
using Welronix.Util;

namespace Welronix.Log
{
	public class ConsoleLogWriter : ILogListener
	{
		protected string logName = "console";

		public ConsoleLogWriter()
		{}

		public string LogName{get{return logName;}}
		public void OnSettingsChanged(){}
		
		public virtual bool Open(string name, Settings s)
		{
			logName = name;
			return true;
		}
		
		public virtual void Close()
		{}
		
		public void CheckLog(DateTime currentTime)
		{}
		
		public virtual void OnDump(string data)
		{}
		
		public virtual void OnLog(LogRow entry)
		{
			string log;
			// Info rows print their bare text, while other types are prefixed with their enum
			// name, so an Error row with text "x" prints "Error: x".
			if (entry.Type == LogType.Info)
			{
				log = entry.Text;
			}
			else
			{
				log = entry.Type.ToString() + ": " + entry.Text;
			}
			
			Console.WriteLine(log);
		}
		
		public virtual string ListenerName{get{return "ConsoleListener";}}
	}
}
