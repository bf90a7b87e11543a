/*
 * Log entry with a message, stack trace and user id; the entry type and timestamp are both
 * nullable, so an entry can lack either.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class WebSiteLog
    {
        public int Id { get; set; }
        public string Message { get; set; }
        public string UserId { get; set; }
        public string StackTrace { get; set; }
        public Nullable<System.Diagnostics.EventLogEntryType> Type { get; set; }
        public Nullable<System.DateTime> TimeStamp { get; set; }
    }
}
