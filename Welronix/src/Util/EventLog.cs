using System.Diagnostics;

namespace Welronix.Util
{
	/// <summary>
	/// Writes entries to the system event log.
	/// </summary>
	public class EventLog
	{
		/// <summary>
		/// WriteEventLog
		/// </summary>
		/// <param name="source"></param>
		/// <param name="message"></param>
		/// <param name="t"></param>
		public static void Write(string source, string message, EventLogEntryType t)
		{
			// The source must already be registered. Creating it needs administrator rights.
			System.Diagnostics.EventLog.WriteEntry(source, message, t);
		}
	}
}
