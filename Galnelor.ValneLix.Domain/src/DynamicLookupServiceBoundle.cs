namespace Galnelor.ValneLix.Domain
{ 
    /// <summary>
    /// Carries lookup results between the inventory-service helpers; not stored in the database.
    /// </summary>
    public class DynamicLookupServiceBoundle
    {
    }
}
