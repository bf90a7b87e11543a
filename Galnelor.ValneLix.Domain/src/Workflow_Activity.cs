/*
 * One activity placed in a workflow, with Prio, display and progress-label settings, a run
 * condition and an optional disable flag. It holds the workflow-level parameter settings, and
 * per-service parameter and activity settings point to it.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;
    
    public class Workflow_Activity
    {
        /// <summary>
        /// The three setting collections start empty, never null.
        /// </summary>
        public Workflow_Activity()
        {
            this.Workflow_ParameterSettings = new HashSet<Workflow_ParameterSetting>();
            this.Service_ParameterSettings = new HashSet<Service_ParameterSetting>();
            this.Service_ActivitySettings = new HashSet<Service_ActivitySetting>();
        }
    
        public int Id { get; set; }
        /// <summary>
        /// Prio is stored per workflow activity, and nothing here keeps values unique within one
        /// workflow.
        /// </summary>
        public int Prio { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
        public Nullable<bool> Disable { get; set; }
        public string DisplayName { get; set; }
        public string RunCondition { get; set; }
        public Nullable<bool> ExcludeFromWorkflowProgressOverview { get; set; }
        public string WorkflowProgressLabel { get; set; }
    
        public virtual Workflow Workflow { get; set; }
        public virtual ICollection<Workflow_ParameterSetting> Workflow_ParameterSettings { get; set; }
        public virtual Activity Activity { get; set; }
        public virtual ICollection<Service_ParameterSetting> Service_ParameterSettings { get; set; }
        public virtual ICollection<Service_ActivitySetting> Service_ActivitySettings { get; set; }
        public virtual ServiceAccount ServiceAccount { get; set; }
    }
}
