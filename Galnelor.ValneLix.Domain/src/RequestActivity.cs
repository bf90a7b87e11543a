/*
 * Entity for one activity step inside a service instance request. It carries the step's Prio,
 * status, optional wait and validity dates, approver and run condition, plus collections of
 * request parameters, activity logs and status history.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class RequestActivity
    {
        /// <summary>
        /// All three collections start empty, so items can be added to a new activity without null
        /// checks.
        /// </summary>
        public RequestActivity()
        {
            this.RequestParameters = new HashSet<RequestParameter>();
            this.ActivityLogs = new HashSet<ActivityLog>();
            this.RequestActivityStatusLogs = new HashSet<RequestActivityStatusLog>();
        }
    
        public int Id { get; set; }
        public string Path { get; set; }
        public int Prio { get; set; }
        public RequestActionStatus Status { get; set; }
        public Nullable<int> ActivityId { get; set; }
        /// <summary>
        /// Both dates are optional, and nothing in this class checks how WaitUntil relates to
        /// ValidUntil.
        /// </summary>
        public Nullable<System.DateTime> WaitUntil { get; set; }
        public Nullable<System.DateTime> ValidUntil { get; set; }
        public string ApproverId { get; set; }
        public string ProcessId { get; set; }
        public string DisplayName { get; set; }
        public string RunCondition { get; set; }
        /// <summary>
        /// Nullable, so an unset value is distinct from false.
        /// </summary>
        public Nullable<bool> BypassCondition { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
    
        public virtual ServiceInstance_Request ServiceInstance_Request { get; set; }
        public virtual ICollection<RequestParameter> RequestParameters { get; set; }
        public virtual ICollection<ActivityLog> ActivityLogs { get; set; }
        public virtual ServiceAccount ServiceAccount { get; set; }
        public virtual ICollection<RequestActivityStatusLog> RequestActivityStatusLogs { get; set; }
        public virtual User Approver { get; set; }
    }
}
