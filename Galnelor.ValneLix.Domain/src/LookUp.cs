namespace Galnelor.ValneLix.Domain
{ 
    public class LookUp
    {
        public int Id { get; set; }
    }
}
