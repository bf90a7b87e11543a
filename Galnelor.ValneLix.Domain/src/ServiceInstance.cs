namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class ServiceInstance
    {
        public ServiceInstance()
        {
            this.ServiceInstance_Requests = new HashSet<ServiceInstance_Request>();
        }
    
        public int Id { get; set; }
        public ServiceInstanceStatus Status { get; set; }
    
        public virtual Service Service { get; set; }
        public virtual User User { get; set; }
        public virtual ICollection<ServiceInstance_Request> ServiceInstance_Requests { get; set; }
    }
}
