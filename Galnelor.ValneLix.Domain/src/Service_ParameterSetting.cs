/*
 * Per-service setting for one parameter of a workflow activity. It holds display, validation and
 * input options, an optional dropdown or PowerShell web service source and a shared parameter tag.
 * It has the same fields as Workflow_ParameterSetting plus a Service link.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;

    public class Service_ParameterSetting
    {
        /// <summary>
        /// Only Category and ValidationRegExp start as empty strings; ValidationRegExpMessage,
        /// InputDirective and the other text options start null, unlike in RequestParameter.
        /// </summary>
        public Service_ParameterSetting()
        {
            this.Category = "";
            this.ValidationRegExp = "";
        }
    
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string Value { get; set; }
        public Nullable<ParameterVisibility> Visible { get; set; }
        public Nullable<bool> Required { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string AutoCompleteServiceURI { get; set; }
        public string PlaceholderText { get; set; }
        /// <summary>
        /// InstanceAttribute and PrimaryInstanceAttribute are separate nullable flags, and nothing
        /// here ties one to the other.
        /// </summary>
        public Nullable<bool> InstanceAttribute { get; set; }
        public Nullable<bool> PrimaryInstanceAttribute { get; set; }
        public string ValidationRegExp { get; set; }
        public string ValidationRegExpMessage { get; set; }
        public string InputDirective { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
        public string ConnectedPowershellWebserviceConfiguration { get; set; }
        public string SharedParameterTag { get; set; }
        public Nullable<int> ParameterPosition { get; set; }
    
        public virtual Parameter Parameter { get; set; }
        public virtual Service Service { get; set; }
        public virtual Workflow_Activity Workflow_Activity { get; set; }
        public virtual DropdownSource DropdownSource { get; set; }
        public virtual PowershellWebservice PowershellWebservice { get; set; }
    }
}
