namespace Galnelor.ValneLix.Domain
{
    using System.Data.Entity;

    /// <summary>
    /// The code-first context over the domain database named by the DomainContainer connection
    /// string. The schema is created from Schema.sql, never by Entity Framework.
    /// </summary>
    [DbConfigurationType(typeof(DomainConfiguration))]
    public class DomainContainer : DbContext
    {
        public DomainContainer()
            : base("name=DomainContainer")
        {
        }

        static DomainContainer()
        {
            Database.SetInitializer<DomainContainer>(null);
        }

        public virtual DbSet<Activity> Activities { get; set; }
        public virtual DbSet<ActivityLog> ActivityLogs { get; set; }
        public virtual DbSet<Category> Categories { get; set; }
        public virtual DbSet<DropdownSource> DropdownSources { get; set; }
        public virtual DbSet<InventoryService> InventoryServices { get; set; }
        public virtual DbSet<LicenseKey> LicenseKeys { get; set; }
        public virtual DbSet<LookUp> LookUps { get; set; }
        public virtual DbSet<Parameter> Parameters { get; set; }
        public virtual DbSet<PowershellCommandExtension> PowershellCommandExtensions { get; set; }
        public virtual DbSet<PowershellWebservice> PowershellWebservices { get; set; }
        public virtual DbSet<Request> Requests { get; set; }
        public virtual DbSet<RequestActivity> RequestActivities { get; set; }
        public virtual DbSet<RequestActivityStatusLog> RequestActivityStatusLogs { get; set; }
        public virtual DbSet<RequestParameter> RequestParameters { get; set; }
        public virtual DbSet<RequestParameterMapping> RequestParameterMappings { get; set; }
        public virtual DbSet<RequestStatusLog> RequestStatusLogs { get; set; }
        public virtual DbSet<RequestTag> RequestTags { get; set; }
        public virtual DbSet<RequestUpdate> RequestUpdates { get; set; }
        public virtual DbSet<Review> Reviews { get; set; }
        public virtual DbSet<ReviewRating> ReviewRatings { get; set; }
        public virtual DbSet<Service> Services { get; set; }
        public virtual DbSet<ServiceAccount> ServiceAccounts { get; set; }
        public virtual DbSet<ServiceInstance> ServiceInstances { get; set; }
        public virtual DbSet<ServiceInstance_Request> ServiceInstance_Requests { get; set; }
        public virtual DbSet<ServiceType> ServiceTypes { get; set; }
        public virtual DbSet<Service_ActivitySetting> Service_ActivitySettings { get; set; }
        public virtual DbSet<Service_ParameterSetting> Service_ParameterSettings { get; set; }
        public virtual DbSet<Service_RequestTagMappings> Service_RequestTagMappings { get; set; }
        public virtual DbSet<Service_Workflow> Service_Workflows { get; set; }
        public virtual DbSet<Setting> Settings { get; set; }
        public virtual DbSet<SettingValue> SettingValues { get; set; }
        public virtual DbSet<StringResource> StringResources { get; set; }
        public virtual DbSet<Supplier> Suppliers { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<UserSetting> UserSettings { get; set; }
        public virtual DbSet<WebSiteLog> WebSiteLogs { get; set; }
        public virtual DbSet<Workflow> Workflows { get; set; }
        public virtual DbSet<Workflow_Activity> Workflow_Activities { get; set; }
        public virtual DbSet<Workflow_ParameterSetting> Workflow_ParameterSettings { get; set; }
        public virtual DbSet<Workflow_RequestTagMappings> Workflow_RequestTagMappings { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // TagId is the key column of the tag; without this EF would add a second one.
            modelBuilder.Entity<RequestParameterMapping>().HasRequired(m => m.RequestTag).WithMany(t => t.RequestParameterMappings).HasForeignKey(m => m.TagId);
        }
    }
}
