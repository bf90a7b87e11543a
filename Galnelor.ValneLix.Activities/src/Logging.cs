using System;
using System.Diagnostics;
using System.Linq;
using Galnelor.ValneLix.Domain;

namespace Galnelor.ValneLix
{
    /// <summary>
    /// Logging class. Current implementation is simple: log to both the database
    /// and Windows event log.
    /// </summary>
    class Logging
    {
        const int MaxEventLogMessageSize = 31800;

        protected Logging()
        {
            // Protected constructor.
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        public static void Log(EventLogEntryType severity, string message, Type source, int activityId, int activityLogTicker)
        {
            // Logging never throws to the caller.
            try
            {
                // Write a copy to the console.
                Console.WriteLine(source.ToString() + " (" + severity.ToString() + "): " + message);

                // Write to the database log.
                using (DomainContainer db = new DomainContainer())
                {
                    // FirstOrDefault gives null for an unknown activityId, and the entry is then
                    // saved with no linked RequestActivity.
                    RequestActivity ra = db.RequestActivities.Where(reqActivity => reqActivity.Id == activityId).FirstOrDefault();
                    ActivityLog activityLog = new ActivityLog
                    {
                        Message = message,
                        Timestamp = DateTime.Now,
                        Severity = (int)severity,
                        RequestActivity = ra
                    };
                    // A negative ticker leaves RunTicker at its default.
                    if (activityLogTicker >= 0) // this condition handles cases where logging is done outside of a RunTicker (e.g. activity activation)
                    {
                        activityLog.RunTicker = activityLogTicker;
                    }
                    db.ActivityLogs.Add(activityLog);
                    db.SaveChanges();
                }
                // Write to the Windows event log.
                if (!EventLog.SourceExists(source.ToString()))
                {
                    // Creating an event source needs administrative rights; any failure here, like
                    // every other step, is swallowed by the catch, and later steps are skipped.
                    EventLog.CreateEventSource(source.ToString(), "Application");
                }
                // Messages of MaxEventLogMessageSize characters or more are cut to exactly that
                // length, so a 40000-character message is written as its first 31800; the database
                // and console still get the full text.
                string eventLogMessage = (message.Length >= MaxEventLogMessageSize) ? message.Substring(0, MaxEventLogMessageSize) : message;
                EventLog.WriteEntry(source.ToString(), eventLogMessage, severity);
            }
            catch (Exception)
            {
            }
        }
    }
}
