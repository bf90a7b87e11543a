namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class Request
    {
        public Request()
        {
            this.ServiceInstance_Requests = new HashSet<ServiceInstance_Request>();
            this.RequestStatusLogs = new HashSet<RequestStatusLog>();
            this.RequestUpdates = new HashSet<RequestUpdate>();
        }
    
        public int Id { get; set; }
        public RequestStatus Status { get; set; }
    
        public virtual ICollection<ServiceInstance_Request> ServiceInstance_Requests { get; set; }
        public virtual ICollection<RequestStatusLog> RequestStatusLogs { get; set; }
        public virtual ICollection<RequestUpdate> RequestUpdates { get; set; }
    }
}
