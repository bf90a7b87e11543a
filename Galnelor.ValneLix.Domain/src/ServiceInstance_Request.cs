/*
 * Links a service instance to a request and a workflow, with its own status and the request
 * activities created for it; the activity collection starts empty.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class ServiceInstance_Request
    {
        public ServiceInstance_Request()
        {
            this.RequestActivities = new HashSet<RequestActivity>();
        }
        
        public int Id { get; set; }
        public ServiceInstanceRequestStatus Status { get; set; }
    
        public virtual ServiceInstance ServiceInstance { get; set; }
        public virtual Request Request { get; set; }
        public virtual ICollection<RequestActivity> RequestActivities { get; set; }
        public virtual Workflow Workflow { get; set; }
    }
}
