/*
 * Records one status a request held and when, tied to the request by RequestId.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    
    public class RequestStatusLog
    {
        public int Id { get; set; }
        public RequestStatus Status { get; set; }
        public System.DateTime TimeStamp { get; set; }
        public int RequestId { get; set; }
    
        public virtual Request Request { get; set; }
    }
}
