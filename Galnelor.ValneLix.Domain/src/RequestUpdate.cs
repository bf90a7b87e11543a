/*
 * Records a dated comment by a user on a request; the request is reached only through the
 * navigation property, with no key field here.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class RequestUpdate
    {
        public int Id { get; set; }
        public System.DateTime Date { get; set; }
        public string UserID { get; set; }
        public string Comments { get; set; }
    
        public virtual Request Request { get; set; }
    }
}
