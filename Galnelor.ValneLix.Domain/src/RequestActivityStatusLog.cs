/*
 * Records one status of a request activity with its timestamp, tied to the activity by
 * RequestActivityId.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class RequestActivityStatusLog
    {
        public int Id { get; set; }
        public RequestActionStatus Status { get; set; }
        public System.DateTime Timestamp { get; set; }
        public int RequestActivityId { get; set; }
    
        public virtual RequestActivity RequestActivity { get; set; }
    }
}
