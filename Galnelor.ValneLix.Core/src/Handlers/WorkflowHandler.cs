/*
 * Implements IWorkflowHandler over repositories for workflows, parameters and PowerShell web
 * services, plus an encryption service for marked parameter values. The two parser builders return
 * closures that map a workflow activity id and parameter id to the matching request parameter id
 * and format it as tag text. They read the request activity and service instance request only when
 * called. ResolveParameters builds one request parameter per activity parameter, applying supplied
 * overrides and encryption. It adds them to the request activity only after all required values
 * are confirmed present.
 */
namespace Galnelor.ValneLix.Core.Handlers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Galnelor.ValneLix.Core.Interfaces;
    using Galnelor.ValneLix.Domain;
    using Galnelor.ValneLix.Domain.Data;

    public class WorkflowHandler : IWorkflowHandler
    {
        private readonly IRepository<Workflow> _workflowsRepository;
        private readonly IRepository<Parameter> _parametersRepository;
        private readonly IRepository<PowershellWebservice> _powershellWebserviceRepository;
        private readonly IEncryption _encryption;

        public WorkflowHandler(IRepository<Workflow> workflowRespository, IRepository<Parameter> parametersRepository, IRepository<PowershellWebservice> powershellWebserviceRepository, IEncryption encryption)
        {
            _workflowsRepository = workflowRespository;
            _parametersRepository = parametersRepository;
            _powershellWebserviceRepository = powershellWebserviceRepository;
            _encryption = encryption;
        }

        public void Invoke()
        {
            throw new NotSupportedException();
        }

        public Func<int, int, string> BuildParser(RequestActivity requestActivity, ServiceInstance_Request serviceInstanceRequest, string rpTagFormat)
        {
            Func<int, int, string> func = (w, p) =>
                {
                    var actualParameterId = 0;
                    // An activity id of -1 refers to the current request activity. Otherwise the
                    // workflow activity's Prio finds the request activity with the same Prio. Each
                    // First throws InvalidOperationException when nothing matches.
                    if (w == -1)
                    {
                        actualParameterId = requestActivity.RequestParameters.First(rp => rp.ParameterId == p).Id;
                    }
                    else
                    {
                        var workflowActivityPrio = serviceInstanceRequest.Workflow.Workflow_Activities.First(wa => wa.Id == w).Prio;
                        var requestActivityResult = serviceInstanceRequest.RequestActivities.First(ra => ra.Prio == workflowActivityPrio);
                        actualParameterId = requestActivityResult.RequestParameters.First(rp => rp.ParameterId == p).Id;
                    }

                    // Doubled braces are literal, so a format of "tag" and request parameter id 42
                    // yield {{tag:42}}.
                    return string.Format("{{{{{0}:{1}}}}}", rpTagFormat, actualParameterId);
                };

            return func;
        }

        public Func<int, int, string, string> BuildParserWPO(RequestActivity requestActivity, ServiceInstance_Request serviceInstanceRequest)
        {
            Func<int, int, string, string> func = (w, p, op) =>
                {
                    var actualParameterId = 0;
                    if (w == -1)
                    {
                        actualParameterId = requestActivity.RequestParameters.First(rp => rp.ParameterId == p).Id;
                    }
                    else
                    {
                        var workflowActivityPrio = serviceInstanceRequest.Workflow.Workflow_Activities.First(wa => wa.Id == w).Prio;
                        var requestActivityResult = serviceInstanceRequest.RequestActivities.First(ra => ra.Prio == workflowActivityPrio);
                        actualParameterId = requestActivityResult.RequestParameters.First(rp => rp.ParameterId == p).Id;
                    }

                    // For request parameter id 42 and op "Name" this yields {{rpo:42:Name}}.
                    return string.Format("{{{{rpo:{0}:{1}}}}}", actualParameterId, op);
                };

            return func;
        }

        public Workflow GetWorkflow(string workflowId)
        {
            int workflowId_int = -1;
            // A failed TryParse sets its out value to 0 or Guid.Empty, replacing the initial -1
            // and new Guid, and the query matches on either id. For "17", the guid half becomes
            // Guid.Empty; for a GUID string, the int half becomes 0.
            int.TryParse(workflowId, out workflowId_int);

            Guid workflowId_guid = Guid.NewGuid();
            Guid.TryParse(workflowId, out workflowId_guid);

            var workflow = _workflowsRepository.GetOne(w => w.Id == workflowId_int || w.AlvotoId == workflowId_guid);

            if (workflow == null)
            {
                throw new ArgumentException("No workflow with id " + workflowId + " found");
            }

            return workflow;
        }

        public IList<RequestParameter> ResolveParameters(
            Workflow_Activity workflowActivity, 
            RequestActivity requestActivity, 
            IEnumerable<IParameterSettings> activityParameters, 
            Request request, 
            Func<Workflow_Activity, IParameterSettings, Service, Request, IParameterSettings> SuppliedParamDelegate)
        {
            var mandatoryParameters = new List<RequestParameter>();
            var parameters = new List<RequestParameter>();

            foreach (var activityParameter in activityParameters)
            {
                // The service passed is null when the instance request has no service instance. A
                // null result means nothing was supplied, so the activity parameter's own value
                // and display name are used.
                var suppliedParameterSettings = SuppliedParamDelegate(workflowActivity, activityParameter, requestActivity.ServiceInstance_Request.ServiceInstance?.Service, request);

                var parameterValue = suppliedParameterSettings != null ? suppliedParameterSettings.Value : activityParameter.Value;
                var parameterValueDisplayName = suppliedParameterSettings != null ? suppliedParameterSettings.ValueDisplayName : null;

                parameterValueDisplayName = parameterValueDisplayName ?? activityParameter.ValueDisplayName;

                // EncryptParameterValue is nullable, and null counts as false. When true, both the
                // value and the display name are encrypted.
                if (activityParameter.EncryptParameterValue == true)
                {
                    parameterValue = _encryption.EncryptString(parameterValue);
                    parameterValueDisplayName = _encryption.EncryptString(parameterValueDisplayName);
                }

                // Required.Value and Visible.Value throw InvalidOperationException when the
                // activity parameter leaves them null. The PowerShell web service is fetched from
                // its repository once per parameter.
                var parameter = new RequestParameter
                {
                    AutoCompleteServiceURI = activityParameter.AutoCompleteServiceURI,
                    Category = activityParameter.Category,
                    ConnectedPowershellWebserviceConfiguration = activityParameter.ConnectedPowershellWebserviceConfiguration,
                    Description = activityParameter.Description,
                    Input = activityParameter.Input,
                    InputDirective = activityParameter.InputDirective,
                    ParameterId = activityParameter.ParameterId,
                    PlaceholderText = activityParameter.PlaceholderText,
                    PowershellWebservice = _powershellWebserviceRepository.GetOne(p => p.Id == activityParameter.PowershellWebservice_Id),
                    Required = activityParameter.Required.Value,
                    Type = activityParameter.Type,
                    Visible = activityParameter.Visible.Value,
                    ValidationRegExp = activityParameter.ValidationRegExp,
                    ValidationRegExpMessage = activityParameter.ValidationRegExpMessage,
                    Value = parameterValue,
                    ValueDisplayName = parameterValueDisplayName,
                    VariableDisplayName = activityParameter.DisplayName,
                    VariableName = activityParameter.VariableName,
                };
                
                // The display name set above, encrypted when required, is kept only when the
                // supplied display name is non-empty; otherwise the display name becomes Value,
                // which may already be encrypted.
                parameter.ValueDisplayName = !string.IsNullOrEmpty(suppliedParameterSettings?.ValueDisplayName) ? parameter.ValueDisplayName : parameter.Value;

                // A non-null Required on the supplied settings overrides the activity parameter's
                // own. A required parameter counts as missing only when it is Visible or
                // DefaultValue, its value is empty and the request activity is not Cancelled.
                // Other visibility values pass with no value.
                if ((suppliedParameterSettings?.Required ?? parameter.Required) == true)
                {
                    if (parameter.Visible == ParameterVisibility.Visible || parameter.Visible == ParameterVisibility.DefaultValue)
                    {
                        if (string.IsNullOrEmpty(parameter.Value))
                        {
                            if (requestActivity.Status != RequestActionStatus.Cancelled)
                            {
                                mandatoryParameters.Add(parameter);
                            }
                        }
                    }
                }

                parameters.Add(parameter);
            }

            // All parameters are checked before any is added, so on failure the request activity's
            // RequestParameters stays unchanged and the message lists every missing parameter at
            // once.
            if (mandatoryParameters.Any())
            {
                // This looks up each missing parameter's AlvotoId for the message. GetOne
                // returning null would throw here.
                var missingRequiredParameterList = mandatoryParameters.Select(p => string.Format("{0}, Parameter id: {1} ({2})", p.VariableName, p.ParameterId, this._parametersRepository.GetOne(s => p.ParameterId == s.Id).AlvotoId)).ToArray();

                throw new ArgumentException("Value for mandatory parameter(s) not supplied: " + string.Join(", ", missingRequiredParameterList));
            }

            parameters.ForEach(rp => requestActivity.RequestParameters.Add(rp));

            return parameters;
        }
    }
}
