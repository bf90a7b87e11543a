/*
 * Supplier entity with contact and reference details; its Services collection starts empty and
 * holds the linked services, while all text fields start null.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class Supplier
    {
        public Supplier()
        {
            this.Services = new HashSet<Service>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public string Reference { get; set; }
        public string Phone { get; set; }
        public string Orgnr { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
    
        public virtual ICollection<Service> Services { get; set; }
    }
}
