namespace Galnelor.ValneLix.Domain
{
    /// <summary>
    /// Values are explicit, so they keep their meaning if members are reordered.
    /// </summary>
    public enum EntityChangeType
    {
        /// <summary>
        /// Entity has been inserted or updated
        /// </summary>
        InsertOrUpdate = 0,
        /// <summary>
        /// Entity has been marked as deleted
        /// </summary>
        Delete = 1
    }
}
