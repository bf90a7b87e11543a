/*
 * Join entity linking one RequestParameter to one RequestTag through two integer keys and their
 * navigation properties.
 */
namespace Galnelor.ValneLix.Domain
{ 
    public class RequestParameterMapping
    {
        public int Id { get; set; }
        public int RequestParameterId { get; set; }
        public int TagId { get; set; }
    
        public virtual RequestParameter RequestParameter { get; set; }
        public virtual RequestTag RequestTag { get; set; }
    }
}
