/*
 * Implements Get-Device. It looks up one device by id through SdmIntegrationHandler on the given
 * or piped connector and writes the result to the pipeline.
 */
using System.Management.Automation;
using Welronix.Remote.Device;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    [Cmdlet(VerbsCommon.Get, "Device")]
    public class GetDeviceCmdlet : Cmdlet
    {
        /// <summary>
        /// The SDM connector that should be used.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }

        /// <summary>
        /// Because the id is mandatory, PowerShell prompts for it or fails before ProcessRecord
        /// runs, and validation rejects empty strings.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string DeviceId { get; set; }

        protected override void ProcessRecord()
        {
            Device result = SdmIntegrationHandler.GetDevice(SdmConnector, DeviceId);

            WriteObject(result);
        }
    }
}
