/*
 * Parameter settings that can be given per use, most of them nullable. ResolveParameters copies
 * several of them into each RequestParameter and reads Visible through .Value, so a null Visible
 * there throws.
 */
namespace Galnelor.ValneLix.Core.Interfaces
{
    using System;
    using Galnelor.ValneLix.Domain;

    public interface IOverridableParameterSetttings
    {
        Guid? AlvotoId { get; set; }

        string AutoCompleteServiceURI { get; set; }

        ParameterVisibility? Visible { get; set; }

        string ValidationRegExp { get; set; }

        string ValidationRegExpMessage { get; set; }

        string Category { get; set; }

        string Description { get; set; }

        string InputDirective { get; set; }

        string PlaceholderText { get; set; }

        bool? InstanceAttribute { get; set; }

        bool? PrimaryInstanceAttribute { get; set; }

        int? PowershellWebservice_Id { get; set; }

        string ConnectedPowershellWebserviceConfiguration { get; set; }
    }
}
