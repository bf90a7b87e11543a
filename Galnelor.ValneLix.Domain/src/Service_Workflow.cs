/*
 * Links a service to a workflow and gives that pairing its own display name.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class Service_Workflow
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
    
        public virtual Service Service { get; set; }
        public virtual Workflow Workflow { get; set; }
    }
}
