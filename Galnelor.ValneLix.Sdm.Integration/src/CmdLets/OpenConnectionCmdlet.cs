using System.Management.Automation;


namespace Galnelor.ValneLix.Sdm.Integration.CmdLets
{
    /// <summary>
    /// A cmdlet that can Connect to SDM using Welronix.Remote.
    /// The ProcessRecord method opens the connection and writes the connected Connector onto the pipeline.
    /// </summary>
    [Cmdlet(VerbsCommon.Open, "SDMConnection")]
    public class OpenConnectionCmdlet : Cmdlet
    {
        /// <summary>
        /// The SDM connector that should be connected.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public SdmConnector SdmConnector { get; set; }

        /// <summary>
        /// The SDM server that should be connected to.
        /// </summary>
        [Parameter(Position = 1)]
        [ValidateNotNullOrEmpty]
        public string Server { get; set; }

        /// <summary>
        /// The port where the SDM webservice is reachable.
        /// </summary>
        [Parameter(Position = 2)]
        public int Port { get; set; } = 443;

        /// <summary>
        /// User name.
        /// </summary>
        [Parameter(Position = 3)]
        [ValidateNotNullOrEmpty]
        public string UserName { get; set; }

        /// <summary>
        /// Password.
        /// </summary>
        [Parameter(Position = 4)]
        [ValidateNotNullOrEmpty]
        public string Password { get; set; }

        /// <summary>
        /// Open the connection.
        /// </summary>
        protected override void ProcessRecord()
        {
            // Connects the connector passed in rather than a new one, so the object from
            // Get-SDMConnection is changed in place. Server, user name and password are not
            // mandatory; when they are left out they reach Connect unset. Port is 443 unless
            // given.
            this.SdmConnector.Connect(Server, Port, UserName, Password);
            // Writes the same connector back out, so the Get- cmdlets can take it from the
            // pipeline.
            WriteObject(this.SdmConnector);
        }
    }
}
