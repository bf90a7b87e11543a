/*
 * Contract for three tasks: loading a workflow by id, building functions that turn a workflow
 * activity id and parameter id into parameter tag text, and resolving an activity's parameters
 * into request parameters through a supplied lookup delegate.
 */
namespace Galnelor.ValneLix.Core.Handlers
{
    using System;
    using System.Collections.Generic;

    using Galnelor.ValneLix.Core.Interfaces;
    using Galnelor.ValneLix.Domain;

    public interface IWorkflowHandler
    {
        Workflow GetWorkflow(string workflowId);

        Func<int, int, string> BuildParser(RequestActivity requestActivity, ServiceInstance_Request serviceInstanceRequest, string rpTagFormat);
        
        Func<int, int, string, string> BuildParserWPO(RequestActivity requestActivity, ServiceInstance_Request serviceInstanceRequest);

        IList<RequestParameter> ResolveParameters(Workflow_Activity workflowActivity, RequestActivity requestActivity, IEnumerable<IParameterSettings> parameters, Request request, Func<Workflow_Activity, IParameterSettings, Service, Request, IParameterSettings> GetParameters);
    }
}
