namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A stored licence key; the members marked NotMapped are filled when the key is checked.
    /// </summary>
    public class LicenseKey
    {
        public int Id { get; set; }
        public string LicenseKeyValue { get; set; }
        public string CompanyName { get; set; }
        public string ActivationCode { get; set; }

        [NotMapped]
        public int WorkflowLimit { get; set; }
        [NotMapped]
        public DateTime ExpirationDate { get; set; }
        [NotMapped]
        public string HardwareId { get; set; }
        [NotMapped]
        public string ValidationMessage { get; set; }
        [NotMapped]
        public bool DevelopmentKey { get; set; }
        [NotMapped]
        public bool ValidForValneLix { get; set; }
        [NotMapped]
        public bool LicenseActivated { get; set; }
        [NotMapped]
        public int ActiveWorkflows { get; set; }
        [NotMapped]
        public bool LicenseKeyValid { get; set; }
    }
}
