using System;
using System.Linq;
using Galnelor.ValneLix.Core.Handlers;
using Galnelor.ValneLix.Core.Interfaces;
using Galnelor.ValneLix.Core.Security;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Data;
using Galnelor.ValneLix.Domain.Helpers;
using GalnelorValneLix.Tests.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    [Collection(DomainDatabase.Collection)]
    public class WorkflowHandlerTests
    {
        [Fact]
        public void ResolvesAWorkflowsParametersAndTagsFromTheDatabase()
        {
            DomainDatabase.CreateFresh();
            var workflowGuid = Guid.NewGuid();
            var parameterGuid = Guid.NewGuid();
            var step = new Workflow_Activity { Prio = 2 };
            var earlier = new RequestActivity { Prio = 2, RequestParameters = { new RequestParameter { ParameterId = 7 } } };
            var current = new RequestActivity { Prio = 3, RequestParameters = { new RequestParameter { ParameterId = 8 } } };
            var quota = new Parameter { AlvotoId = parameterGuid };
            using (var db = new DomainContainer())
            {
                db.Parameters.Add(quota);
                db.ServiceInstance_Requests.Add(new ServiceInstance_Request
                {
                    Workflow = new Workflow { Name = "Onboarding", AlvotoId = workflowGuid, Workflow_Activities = { step } },
                    RequestActivities = { earlier, current }
                });
                db.SaveChanges();
            }

            var context = new DomainContainer();
            var predicateBuilder = new PredicateBuilder();
            var handler = new WorkflowHandler(new Repository<Workflow>(context, predicateBuilder), new Repository<Parameter>(context, predicateBuilder),
                new Repository<PowershellWebservice>(context, predicateBuilder), new Encryption());
            var workflow = handler.GetWorkflow(workflowGuid.ToString());
            var request = context.ServiceInstance_Requests.Single();
            var requestActivity = request.RequestActivities.Single(ra => ra.Prio == 3);

            Assert.Equal("Onboarding", workflow.Name);
            Assert.Same(workflow, handler.GetWorkflow(workflow.Id.ToString()));
            Assert.Throws<ArgumentException>(() => handler.GetWorkflow("99"));
            Assert.Equal("{{rp:" + earlier.RequestParameters.Single().Id + "}}", handler.BuildParser(requestActivity, request, "rp")(step.Id, 7));
            Assert.Equal("{{rpo:" + current.RequestParameters.Single().Id + ":Mail}}", handler.BuildParserWPO(requestActivity, request)(-1, 8, "Mail"));

            var settings = new[]
            {
                new ParameterSettings { VariableName = "Name", ParameterId = 8, Value = "jdoe", Required = true, Visible = ParameterVisibility.Visible },
                new ParameterSettings { VariableName = "Quota", ParameterId = quota.Id, Required = true, Visible = ParameterVisibility.Visible }
            };
            var missing = Assert.Throws<ArgumentException>(() => handler.ResolveParameters(step, requestActivity, settings, null, (wa, p, s, r) => null));
            Assert.Equal("Value for mandatory parameter(s) not supplied: Quota, Parameter id: " + quota.Id + " (" + parameterGuid + ")", missing.Message);
            Assert.Single(requestActivity.RequestParameters);

            var resolved = handler.ResolveParameters(step, requestActivity, settings, null,
                (wa, p, s, r) => p.VariableName == "Quota" ? new ParameterSettings { Value = "5", ValueDisplayName = "5 GB" } : null);
            Assert.Equal(new[] { "jdoe", "5" }, resolved.Select(p => p.Value));
            Assert.Equal(new[] { "jdoe", "5 GB" }, resolved.Select(p => p.ValueDisplayName));
            Assert.Equal(3, requestActivity.RequestParameters.Count);

            var password = new ParameterSettings { VariableName = "Password", ParameterId = 9, Required = false, Visible = ParameterVisibility.Visible, EncryptParameterValue = true };
            var secret = handler.ResolveParameters(step, requestActivity, new[] { password }, null,
                (wa, p, s, r) => new ParameterSettings { Value = "pa55", ValueDisplayName = "pa55" }).Single();
            Assert.NotEqual("pa55", secret.Value);
            Assert.NotEqual("pa55", secret.ValueDisplayName);
        }

        private class ParameterSettings : IParameterSettings
        {
            public Guid? AlvotoId { get; set; }
            public string AutoCompleteServiceURI { get; set; }
            public ParameterVisibility? Visible { get; set; }
            public string ValidationRegExp { get; set; }
            public string ValidationRegExpMessage { get; set; }
            public string Category { get; set; }
            public string Description { get; set; }
            public string InputDirective { get; set; }
            public string PlaceholderText { get; set; }
            public bool? InstanceAttribute { get; set; }
            public bool? PrimaryInstanceAttribute { get; set; }
            public int? PowershellWebservice_Id { get; set; }
            public string ConnectedPowershellWebserviceConfiguration { get; set; }
            public string VariableName { get; set; }
            public string Type { get; set; }
            public string ValueDisplayName { get; set; }
            public string DisplayName { get; set; }
            public string Value { get; set; }
            public bool Output { get; set; }
            public bool Input { get; set; }
            public bool? Required { get; set; }
            public int ParameterId { get; set; }
            public int? WorkflowActivityId { get; set; }
            public Guid? WorkflowActivityAlvotoId { get; set; }
            public object Parameter { get; set; }
            public object WorkflowActivity { get; set; }
            public bool? EncryptParameterValue { get; set; }
        }
    }
}
