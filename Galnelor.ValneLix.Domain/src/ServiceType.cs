/*
 * Named service type; its Services collection starts empty and holds the services linked to it.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class ServiceType
    {
        public ServiceType()
        {
            this.Services = new HashSet<Service>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
    
        public virtual ICollection<Service> Services { get; set; }
    }
}
