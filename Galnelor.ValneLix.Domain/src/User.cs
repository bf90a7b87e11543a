/*
 * User entity with account, display and department details, linked to service instances, reviews,
 * review ratings, user settings and approved request activities.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;

    public class User
    {
        /// <summary>
        /// Every collection starts empty, including the Manager collection, which refers back to
        /// User.
        /// </summary>
        public User()
        {
            this.Manager = new HashSet<User>();
            this.ServiceInctances = new HashSet<ServiceInstance>();
            this.Reviews = new HashSet<Review>();
            this.ReviewRatings = new HashSet<ReviewRating>();
            this.UserSettings = new HashSet<UserSetting>();
            this.ApprovedRequestActivities = new HashSet<RequestActivity>();
        }
    
        public int Id { get; set; }
        public string UserID { get; set; }
        public string DisplayName { get; set; }
        public Nullable<System.Guid> ADObjectGuid { get; set; }
        public string Department { get; set; }
    
        /// <summary>
        /// A single User reference on the same type, alongside the Manager collection of users
        /// below.
        /// </summary>
        public virtual User Users { get; set; }
        public virtual ICollection<User> Manager { get; set; }
        public virtual ICollection<ServiceInstance> ServiceInctances { get; set; }
        public virtual ICollection<Review> Reviews { get; set; }
        public virtual ICollection<ReviewRating> ReviewRatings { get; set; }
        public virtual ICollection<UserSetting> UserSettings { get; set; }
        public virtual ICollection<RequestActivity> ApprovedRequestActivities { get; set; }
    }
}
