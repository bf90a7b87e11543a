namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class ServiceAccount
    {
        public ServiceAccount()
        {
            this.RequestActivities = new HashSet<RequestActivity>();
            this.Workflow_Activities = new HashSet<Workflow_Activity>();
            this.Service_ActivitySettings = new HashSet<Service_ActivitySetting>();
        }
    
        public int Id { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
        public ServiceAccountScope Scope { get; set; }
    
        public virtual ICollection<RequestActivity> RequestActivities { get; set; }
        public virtual ICollection<Workflow_Activity> Workflow_Activities { get; set; }
        public virtual ICollection<Service_ActivitySetting> Service_ActivitySettings { get; set; }

        public string GetPassword()
        {
            return this.Password;
        }
    }
}
