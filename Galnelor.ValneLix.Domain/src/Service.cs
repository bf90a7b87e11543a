/*
 * Catalogue entity for a service. It holds pricing, description, status, ordering limits and
 * checkout flags, and links to its supplier, type, categories, workflows, per-service activity and
 * parameter settings, reviews, instances and request tag mappings.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;
    
    public class Service
    {
        /// <summary>
        /// Every collection starts as an empty HashSet and ImageUri as an empty string; the other
        /// strings start null.
        /// </summary>
        public Service()
        {
            this.ImageUri = "";
            this.Service_ParameterSetting = new HashSet<Service_ParameterSetting>();
            this.ServiceInstances = new HashSet<ServiceInstance>();
            this.Categories = new HashSet<Category>();
            this.Service_ActivitySettings = new HashSet<Service_ActivitySetting>();
            this.Service_Workflows = new HashSet<Service_Workflow>();
            this.Reviews = new HashSet<Review>();
            this.Service_RequestTagMappings = new HashSet<Service_RequestTagMappings>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Price and Rent are independent and optional; null means no value is stored, which
        /// differs from zero.
        /// </summary>
        public Nullable<decimal> Price { get; set; }
        public Nullable<decimal> Rent { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public ServiceStatus Status { get; set; }
        public string ImageUri { get; set; }
        /// <summary>
        /// Nullable like the other flags here, so code that reads it has to handle an unset value.
        /// </summary>
        public Nullable<bool> Instanciate { get; set; }
        public string InstanceCategory { get; set; }
        public string LookUpValue { get; set; }
        public string ErrorNotificationMailAddress { get; set; }
        public Nullable<System.Guid> AlvotoId { get; set; }
        public string VendorItemId { get; set; }
        public string ManufacturerItemId { get; set; }
        public Nullable<bool> Promoted { get; set; }
        /// <summary>
        /// Null leaves no limit stored here, and nothing in this class applies the limit.
        /// </summary>
        public Nullable<int> MaxQuantity { get; set; }
        /// <summary>
        /// The two checkout flags are separate nullable values, so a service can have both, one or
        /// neither set.
        /// </summary>
        public Nullable<bool> AllowedForExpressCheckout { get; set; }
        public Nullable<bool> AllowedForNormalCheckout { get; set; }
    
        public virtual Supplier Supplier { get; set; }
        public virtual ICollection<Service_ParameterSetting> Service_ParameterSetting { get; set; }
        public virtual ICollection<ServiceInstance> ServiceInstances { get; set; }
        public virtual ICollection<Category> Categories { get; set; }
        public virtual ServiceType ServiceType { get; set; }
        public virtual ICollection<Service_ActivitySetting> Service_ActivitySettings { get; set; }
        public virtual ICollection<Service_Workflow> Service_Workflows { get; set; }
        public virtual ICollection<Review> Reviews { get; set; }
        public virtual ICollection<Service_RequestTagMappings> Service_RequestTagMappings { get; set; }
    }
}
