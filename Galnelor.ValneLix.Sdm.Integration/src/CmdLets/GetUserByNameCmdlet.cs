/*
 * Implements Get-UserByName. It resolves a user by name through SdmIntegrationHandler on the given
 * or piped connector and writes the User to the pipeline.
 */
using System.Management.Automation;
using Welronix.Remote.User;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    [Cmdlet(VerbsCommon.Get, "UserByName")]
    public class GetUserByNameCmdlet : Cmdlet
    {
        
        /// <summary>
        /// The SDM connector that should be used.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }

        /// <summary>
        /// Name is bound at position 1 after the connector, so both can be passed positionally. It
        /// is mandatory and must be non-empty.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        protected override void ProcessRecord()
        {
            User result = SdmIntegrationHandler.GetUserByName(SdmConnector, Name);

            WriteObject(result);
        }
    }
}
