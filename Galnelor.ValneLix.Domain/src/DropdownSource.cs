namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class DropdownSource
    {
        public DropdownSource()
        {
            this.RequestParameters = new HashSet<RequestParameter>();
            this.Service_ParameterSettings = new HashSet<Service_ParameterSetting>();
            this.Workflow_ParameterSettings = new HashSet<Workflow_ParameterSetting>();
        }
    
        public int Id { get; set; }
    
        public virtual ICollection<RequestParameter> RequestParameters { get; set; }
        public virtual ICollection<Service_ParameterSetting> Service_ParameterSettings { get; set; }
        public virtual ICollection<Workflow_ParameterSetting> Workflow_ParameterSettings { get; set; }
    }
}
