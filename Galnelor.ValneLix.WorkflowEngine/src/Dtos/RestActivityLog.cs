namespace Galnelor.ValneLix.API.Dtos
{
    /// <summary>A log entry posted to the ValneLix API for a request activity (Id -1: none).</summary>
    public class RestActivityLog
    {
        public int Id { get; set; }
        public RestRequestActivity RequestActivity { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        /// <summary>An EventLogEntryType value: Error 1, Warning 2, Information 4.</summary>
        public int Severity { get; set; }
        public int? RunTicker { get; set; }
    }
}
