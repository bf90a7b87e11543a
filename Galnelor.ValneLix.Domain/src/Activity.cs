namespace Galnelor.ValneLix.Domain
{ 
    using System.Collections.Generic;

    public class Activity
    {
        public Activity()
        {
            this.Workflow_Activities = new HashSet<Workflow_Activity>();
        }
    
        public int Id { get; set; }
    
        public virtual ICollection<Workflow_Activity> Workflow_Activities { get; set; }
    }
}
