using System.Management.Automation;

namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    /// <summary>
    /// Cmdlet that can create a new SdmConnector.
    /// The ProcessRecord method writes the connector onto the pipeline.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "SDMConnection")]
    public class GetConnectionCmdlet : Cmdlet
    {
        /// <summary>
        /// Logon domain.
        /// </summary>
        [Parameter(Position = 0)]
        [ValidateNotNullOrEmpty]
        public string Domain { get; set; }

        /// <summary>
        /// Create Connection.
        /// </summary>
        protected override void ProcessRecord()
        {
            // Only builds the connector with the logon domain. Nothing is opened here; pipe the
            // result to Open-SDMConnection before querying.
            SdmConnector c = new SdmConnector(Domain);
            WriteObject(c);
        }
    }
}
