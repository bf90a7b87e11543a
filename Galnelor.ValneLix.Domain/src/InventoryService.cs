namespace Galnelor.ValneLix.Domain
{ 
    public class InventoryService
    {
        public int Id { get; set; }
    }
}
