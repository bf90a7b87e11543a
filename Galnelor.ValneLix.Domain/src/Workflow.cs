/*
 * Workflow entity with name, description, type, lifecycle status, notification settings and
 * optional time and cost savings. It is linked to its activities, the services that use it and its
 * request tag mappings.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;
    
    public class Workflow
    {
        /// <summary>
        /// All three collections start empty, so activities and links can be added to a new
        /// workflow directly.
        /// </summary>
        public Workflow()
        {
            this.Workflow_Activities = new HashSet<Workflow_Activity>();
            this.Service_Workflows = new HashSet<Service_Workflow>();
            this.Workflow_RequestTagMappings = new HashSet<Workflow_RequestTagMappings>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public WorkflowType Type { get; set; }
        public string Notification { get; set; }
        public string ErrorNotificationMailAddress { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
        public LifeCycleStatusType LifeCycleStatus { get; set; }
        /// <summary>
        /// TimeSavings is an int and CostSavings a decimal; both are nullable, so unset differs
        /// from zero.
        /// </summary>
        public Nullable<int> TimeSavings { get; set; }
        public Nullable<decimal> CostSavings { get; set; }
    
        public virtual ICollection<Workflow_Activity> Workflow_Activities { get; set; }
        public virtual ICollection<Service_Workflow> Service_Workflows { get; set; }
        public virtual ICollection<Workflow_RequestTagMappings> Workflow_RequestTagMappings { get; set; }
    }
}
