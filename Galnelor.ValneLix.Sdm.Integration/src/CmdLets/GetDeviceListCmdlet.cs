/*
 * Implements Get-DeviceList. It retrieves the device list through SdmIntegrationHandler for the
 * given or piped connector and writes it to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Welronix.Remote.Device;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    [Cmdlet(VerbsCommon.Get, "DeviceList")]
    public class GetDeviceListCmdlet : Cmdlet
    {
        /// <summary>
        /// The SDM connector that should be used.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }

        protected override void ProcessRecord()
        {
            IList<Device> result = SdmIntegrationHandler.GetDeviceList(SdmConnector);

            // The list goes out as one object, so the next command receives a single item unless
            // the list is enumerated later.
            WriteObject(result);
        }
    }
}
