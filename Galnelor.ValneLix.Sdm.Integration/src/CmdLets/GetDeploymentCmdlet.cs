/*
 * Implements Get-Deployment. It takes a connector, typically piped from Open-SDMConnection, and a
 * deployment id, fetches that deployment through SdmIntegrationHandler and writes it to the
 * pipeline.
 */
using System.Management.Automation;
using Welronix.Remote.Deploy;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    [Cmdlet(VerbsCommon.Get, "Deployment")]
    public class GetDeploymentCmdlet : Cmdlet
    {
        /// <summary>
        /// The SDM connector that should be used.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string DeploymentId { get; set; }

        protected override void ProcessRecord()
        {
            // ProcessRecord runs once per piped connector, so each connector gets its own lookup
            // with the same id.
            Deployment result = SdmIntegrationHandler.GetDeployment(SdmConnector, DeploymentId);
            WriteObject(result);
        }
    }
}
