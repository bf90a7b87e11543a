/*
 * Entity for one parameter attached to a request activity, holding the entered Value, display,
 * validation and input settings, an optional dropdown or PowerShell web service source, and tag
 * mappings. Its settings mirror the service and workflow parameter-setting entities and add an
 * entered value, an encryption flag and a RowVersion.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class RequestParameter
    {
        /// <summary>
        /// These text settings start as empty strings, and InputDirective starts as
        /// galnelor-textbox; ValueDisplayName, VariableName, Type and the other strings not set
        /// here still start null.
        /// </summary>
        public RequestParameter()
        {
            this.Description = "";
            this.Category = "";
            this.AutoCompleteServiceURI = "";
            this.PlaceholderText = "";
            this.ValidationRegExp = "";
            this.ValidationRegExpMessage = "";
            this.InputDirective = "galnelor-textbox";
            this.RequestParameterMappings = new HashSet<RequestParameterMapping>();
        }
    
        public int Id { get; set; }
        public string ValueDisplayName { get; set; }
        /// <summary>
        /// Stored as text whatever Type holds; ValueEncrypted is only a flag, and nothing in this
        /// class encrypts or decrypts the value.
        /// </summary>
        public string Value { get; set; }
        public Nullable<ParameterVisibility> Visible { get; set; }
        public Nullable<bool> Required { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string AutoCompleteServiceURI { get; set; }
        public string PlaceholderText { get; set; }
        public string ValidationRegExp { get; set; }
        public string ValidationRegExpMessage { get; set; }
        public string InputDirective { get; set; }
        public string VariableDisplayName { get; set; }
        public string VariableName { get; set; }
        /// <summary>
        /// A nullable key with no matching navigation property in this class.
        /// </summary>
        public Nullable<int> ParameterId { get; set; }
        public Nullable<bool> Input { get; set; }
        public string Type { get; set; }
        public Nullable<bool> ValueEncrypted { get; set; }
        public string ConnectedPowershellWebserviceConfiguration { get; set; }
        public string ResultObject { get; set; }
        /// <summary>
        /// Nullable, so an unset position is distinct from 0.
        /// </summary>
        public Nullable<int> ParameterPosition { get; set; }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "EF requirement")]
        public byte[] RowVersion { get; set; }
    
        public virtual RequestActivity RequestActivity { get; set; }
        public virtual DropdownSource DropdownSource { get; set; }
        public virtual PowershellWebservice PowershellWebservice { get; set; }
        public virtual ICollection<RequestParameterMapping> RequestParameterMappings { get; set; }
    }
}
