/*
 * Named tag entity that services, workflows and request parameters are linked to through their
 * mapping entities, each held here as a collection.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class RequestTag
    {
        /// <summary>
        /// All three mapping collections start empty, never null.
        /// </summary>
        public RequestTag()
        {
            this.Service_RequestTagMappings = new HashSet<Service_RequestTagMappings>();
            this.Workflow_RequestTagMappings = new HashSet<Workflow_RequestTagMappings>();
            this.RequestParameterMappings = new HashSet<RequestParameterMapping>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    
        public virtual ICollection<Service_RequestTagMappings> Service_RequestTagMappings { get; set; }
        public virtual ICollection<Workflow_RequestTagMappings> Workflow_RequestTagMappings { get; set; }
        public virtual ICollection<RequestParameterMapping> RequestParameterMappings { get; set; }
    }
}
