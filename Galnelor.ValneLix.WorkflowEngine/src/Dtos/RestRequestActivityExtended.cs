using System;

namespace Galnelor.ValneLix.API.Dtos
{
    /// <summary>A request activity with its request, workflow, process and service details, as the ValneLix API lists it.</summary>
    public class RestRequestActivityExtended
    {
        public int Id { get; set; }
        public int RequestId { get; set; }
        public int RequestWorkflowId { get; set; }
        /// <summary>The id of the activity's process, or "Processed" once post-handled.</summary>
        public string ProcessId { get; set; }
        /// <summary>The file the activity runs: an .exe or a .ps1.</summary>
        public string Path { get; set; }
        /// <summary>The account to run the activity as; null runs it as the engine's account.</summary>
        public RestServiceAccount ServiceAccount { get; set; }
        public DateTime DateCreated { get; set; }
        public string RequestingUserID { get; set; }
        public string ServiceName { get; set; }
    }
}
