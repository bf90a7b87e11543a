/*
 * Implements Get-DeploymentList. It fetches the deployment list through SdmIntegrationHandler for
 * the given or piped connector and writes the result to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Welronix.Remote.Deploy;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    [Cmdlet(VerbsCommon.Get, "DeploymentList")]
    public class GetDeploymentListCmdlet : Cmdlet
    {
        /// <summary>
        /// The SDM connector that should be used.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }

        protected override void ProcessRecord()
        {
            IList<Deployment> result = SdmIntegrationHandler.GetDeploymentList(SdmConnector);
            // WriteObject without the enumerate flag emits the whole list as a single pipeline
            // object, not one object per deployment.
            WriteObject(result);
        }
    }
}
