/*
 * Per-service settings for one workflow activity: a disable flag, a run condition and a service
 * account for that activity within that service.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class Service_ActivitySetting
    {
        public int Id { get; set; }
        public Nullable<bool> Disable { get; set; }
        public string RunCondition { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
    
        public virtual Workflow_Activity Workflow_Activity { get; set; }
        public virtual Service Service { get; set; }
        public virtual ServiceAccount ServiceAccount { get; set; }
    }
}
