/*
 * Entity for a user's rating and written review of a service, with its date; Rating is a plain
 * int, and no range is enforced here.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public partial class Review
    {
        public int Id { get; set; }
        public int Rating { get; set; }
        public string Text { get; set; }
        public int ServiceId { get; set; }
        public System.DateTime ReviewDate { get; set; }
        public int UserId { get; set; }
    
        public virtual Service Service { get; set; }
        public virtual User User { get; set; }
    }
}
