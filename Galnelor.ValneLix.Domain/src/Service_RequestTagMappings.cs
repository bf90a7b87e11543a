/*
 * Join entity tying a parameter of a service to a request tag, with integer keys and navigation
 * properties for all three.
 */
namespace Galnelor.ValneLix.Domain
{ 
    public class Service_RequestTagMappings
    {
        public int Id { get; set; }
        public int ParameterId { get; set; }
        public int RequestTagId { get; set; }
        public int ServiceId { get; set; }
    
        public virtual Parameter Parameter { get; set; }
        public virtual RequestTag RequestTag { get; set; }
        public virtual Service Service { get; set; }
    }
}
