namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class Parameter
    {
        public Parameter()
        {
            this.Service_ParameterSettings = new HashSet<Service_ParameterSetting>();
            this.Workflow_ParameterSettings = new HashSet<Workflow_ParameterSetting>();
            this.Service_RequestTagMappings = new HashSet<Service_RequestTagMappings>();
            this.Workflow_RequestTagMappings = new HashSet<Workflow_RequestTagMappings>();
        }
    
        public int Id { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
    
        public virtual ICollection<Service_ParameterSetting> Service_ParameterSettings { get; set; }
        public virtual ICollection<Workflow_ParameterSetting> Workflow_ParameterSettings { get; set; }
        public virtual ICollection<Service_RequestTagMappings> Service_RequestTagMappings { get; set; }
        public virtual ICollection<Workflow_RequestTagMappings> Workflow_RequestTagMappings { get; set; }
    }
}
