/*
 * Implements Get-GroupTree. It gets the group tree for the given or piped connector from
 * SdmIntegrationHandler and writes the root OuTreeNode to the pipeline.
 */
using System.Management.Automation;
using Galnelor.ValneLix.Sdm.Integration.Models;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    [Cmdlet(VerbsCommon.Get, "GroupTree")]
    public class GetGroupTreeCmdlet : Cmdlet
    {
        /// <summary>
        /// The SDM connector that should be used.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }
       
        protected override void ProcessRecord()
        {
            // ProcessRecord runs once per pipeline input, so piping several connectors yields one
            // tree per connector.
            OuTreeNode result = SdmIntegrationHandler.GetGroupTree(SdmConnector);

            WriteObject(result);
        }
    }
}
