/*
 * Six request states, valued 0 to 5 in declaration order.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum ServiceInstanceRequestStatus
    {
        Saved,
        Submitted,
        Completed,
        Rejected,
        TimedOut,
        Error
    }
}
