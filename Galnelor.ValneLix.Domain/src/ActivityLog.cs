namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class ActivityLog
    {
        public int Id { get; set; }
        public string Message { get; set; }
        public System.DateTime Timestamp { get; set; }
        public int Severity { get; set; }
        public Nullable<int> RunTicker { get; set; }
    
        public virtual RequestActivity RequestActivity { get; set; }
    }
}
