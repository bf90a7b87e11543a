/*
 * Full settings of a workflow activity parameter. In ResolveParameters, a supplied instance
 * replaces Value outright, but replaces ValueDisplayName and Required only when they are non-null.
 * A null EncryptParameterValue counts as false.
 */
namespace Galnelor.ValneLix.Core.Interfaces
{
    using System;

    using Galnelor.ValneLix.Domain;

    public interface IParameterSettings : IOverridableParameterSetttings
    {
        string VariableName { get; set; }

        string Type { get; set; }

        string ValueDisplayName { get; set; }

        string DisplayName { get; set; }

        string Value { get; set; }

        bool Output { get; set; }

        bool Input { get; set; }

        bool? Required { get; set; }

        int ParameterId { get; set; }

        int? WorkflowActivityId { get; set; }

        Guid? WorkflowActivityAlvotoId { get; set; }

        object Parameter { get; set; }

        object WorkflowActivity { get; set; }

        bool? EncryptParameterValue { get; set; }
    }
}
