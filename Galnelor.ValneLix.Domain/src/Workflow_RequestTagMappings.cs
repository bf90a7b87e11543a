/*
 * Join entity tying a parameter of a workflow to a request tag, with integer keys and navigation
 * properties for all three.
 */
namespace Galnelor.ValneLix.Domain
{ 
    public class Workflow_RequestTagMappings
    {
        public int Id { get; set; }
        public int ParameterId { get; set; }
        public int RequestTagId { get; set; }
        public int WorkflowId { get; set; }
    
        public virtual Parameter Parameter { get; set; }
        public virtual RequestTag RequestTag { get; set; }
        public virtual Workflow Workflow { get; set; }
    }
}
