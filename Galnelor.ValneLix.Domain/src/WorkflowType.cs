/*
 * Three workflow kinds valued 0 to 2, with Order as the default zero.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum WorkflowType
    {
        Order,
        Edit,
        Cancel
    }
}
