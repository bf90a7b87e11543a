namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class Category
    {
        public Category()
        {
            this.Services = new HashSet<Service>();
        }
    
        public int Id { get; set; }
    
        public virtual ICollection<Service> Services { get; set; }
    }
}
