/*
 * Records whether a user found a review helpful and when, linked to both the review and the user
 * by integer keys.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class ReviewRating
    {
        public int Id { get; set; }
        public bool Helpful { get; set; }
        public System.DateTime Timestamp { get; set; }
        public int ReviewId { get; set; }
        public int UserId { get; set; }
    
        public virtual Review Review { get; set; }
        public virtual User User { get; set; }
    }
}
